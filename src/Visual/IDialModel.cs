/*
 * What the dial logic needs from a model, whichever piece it is: the sundial's plate or the sun
 * circle's paving. Readings and marks work in the model's surface coordinates (Vec3, plate frame
 * of DialMath); the world is reached through NodusWorld and SurfaceToWorld.
 */
using System.Collections.Generic;
using Sundial.Core;
using UnityEngine;

namespace Sundial.Visual
{
    internal interface IDialModel
    {
        /// <summary>Finds the model's parts; safe to call more than once.</summary>
        void Bind();
        void SetLatitude(double latitudeDeg);
        /// <summary>Turns the shown dial toward the target yaw, at once when instant.</summary>
        void DriveYaw(float target, bool aligned, bool mayRise, bool instant);
        float ShownYaw { get; }
        /// <summary>Whether the hour scale stands and can be read.</summary>
        bool ScaleReady { get; }
        void UpdateShadow(Vector3 towardLightWorld, float alpha);
        void SetChalk(IList<Vec3> marks, bool circle, float frameYaw);
        void SetWear(int level);

        bool LineHours(Vec3 towardLightLocal, out double hours);
        bool TipShadow(Vec3 towardLightLocal, out Vec3 tip);
        Vec3 TipFoot { get; }
        bool OnSurface(Vec3 p);
        Vector3 SurfaceToWorld(Vec3 p);
        Vector3 NodusWorld { get; }
    }
}
