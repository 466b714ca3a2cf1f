/*
 * Defines a fixed set of stone looks as static instances, each holding tint, gloss, metal and bump
 * values. Their material slots are left unset here. Of reads a material's name to find its look,
 * and Suffixed builds asset names in the same '_<Id>' form, so the two must stay in step.
 */
using UnityEngine;

namespace Sundial.Visual
{
    // One stone treatment for the monument's stone: the tints and shine for the stone, the paving, the carve
    // layer and the chalk, plus the materials they are applied to. A selectable variant is a further style
    // added to All, whose assets carry its id as a '_<Id>' tag in their names.
    internal sealed class StoneStyle
    {
        public readonly string Id;                  // "" for the default granite, else the variant's id
        public readonly Color  StoneTint;           // the stone walls
        public readonly Color  PavingTint;          // the paving stones on the floor
        public readonly Color  CarveColor;          // the carve layer
        public readonly Color  ChalkColor;          // the face chalk
        public readonly float  Gloss;
        public readonly float  PavingGloss;
        public readonly float  CarveMetal;
        public readonly float  CarveGloss;
        public readonly float  Bump;
        public Material Stone;
        public Material Paving;
        public Material Carve;
        public Material Chalk;

        /// <summary>
        /// Parameters run stone, paving, gloss, paving gloss, bump, then carve colour, carve metal,
        /// carve gloss and chalk, which is not the order of the fields. New styles must pass values
        /// in this order.
        /// </summary>
        private StoneStyle(string id, Color stoneTint, Color pavingTint, float gloss, float pavingGloss,
                           float bump, Color carve, float carveMetal, float carveGloss, Color chalk)
        {
            Id = id;
            StoneTint = stoneTint;
            PavingTint = pavingTint;
            Gloss = gloss; PavingGloss = pavingGloss; Bump = bump;
            CarveColor = carve;
            CarveMetal = carveMetal; CarveGloss = carveGloss;
            ChalkColor = chalk;
        }

        /// <summary>
        /// Granite uses the pale chalk and both variants share the darker one.
        /// </summary>
        public static readonly Color PaleChalk = new Color(0.46f, 0.52f, 0.66f);
        private static readonly Color DarkChalk = new Color(0.39f, 0.43f, 0.54f);

        /// <summary>
        /// The empty id is what makes Of skip this style and Suffixed leave names unchanged.
        /// </summary>
        public static readonly StoneStyle Granite = new StoneStyle(
            "", new Color(0.74f, 0.73f, 0.7f), new Color(0.8f, 0.79f, 0.76f), 0.1f, 0.12f, 1.0f,
            new Color(0.15f, 0.135f, 0.12f), 0f, 0.02f, PaleChalk);

        public static readonly StoneStyle BlackMarble = new StoneStyle(
            "blackmarble", new Color(0.92f, 0.92f, 0.94f), new Color(0.92f, 0.92f, 0.94f), 0.55f, 0.42f, 0.45f,
            new Color(0.78f, 0.6f, 0.3f), 0.8f, 0.5f, DarkChalk);

        public static readonly StoneStyle Grausten = new StoneStyle(
            "grausten", new Color(0.9f, 0.88f, 0.86f), new Color(0.9f, 0.88f, 0.86f), 0.05f, 0.06f, 1.25f,
            new Color(0.06f, 0.055f, 0.05f), 0f, 0.01f, DarkChalk);

        // Every selectable stone look.
        public static readonly StoneStyle[] All = { Granite, BlackMarble, Grausten };

        // Which style a material belongs to, by the '_<Id>' tag in its name; granite when none matches.
        public static StoneStyle Of(Material m)
        {
            // A null material falls through to Granite.
            if (m != null)
            {
                // Granite is skipped because its tag would be just "_", which matches any
                // underscore. Contains matches anywhere in the name, and the first hit in All
                // order wins.
                foreach (StoneStyle s in All)
                    if (s.Id.Length > 0 && m.name.Contains("_" + s.Id)) return s;
            }
            return Granite;
        }

        // A prefab asset's name with this style's tag before its extension ("monument_stone.prefab" to
        // "monument_stone_blackmarble.prefab"); the granite default is unchanged.
        public string Suffixed(string name)
        {
            if (Id.Length == 0) return name;
            // LastIndexOf keeps earlier dots in the stem: "a.b.prefab" becomes
            // "a.b_grausten.prefab". A name without a dot gets the tag appended.
            int dot = name.LastIndexOf('.');
            return dot >= 0 ? name.Substring(0, dot) + "_" + Id + name.Substring(dot) : name + "_" + Id;
        }
    }
}
