/*
 * Shows wear on a dial model. A marker child under the model passes a level, taken from its name,
 * to the model's IDialModel. WearLook then swaps renderer materials for worn versions built from
 * the remembered originals. The dictionary passed to Apply belongs to the caller and must persist
 * between calls, because it is the only record of those originals.
 */
using UnityEngine;

namespace Sundial.Visual
{
    // A marker child of a piece's "model": its name ("worn" or "broken") sets the wear level
    // shown by the dial model whenever the marker is enabled.
    internal sealed class WearState : MonoBehaviour
    {
        /// <summary>
        /// Any other name gives 0, for example "model" or "Worn", since the comparison is
        /// case-sensitive.
        /// </summary>
        public static int LevelOf(string name)
        {
            return name == "worn" ? 1 : name == "broken" ? 2 : 0;
        }

        public static GameObject Marker(GameObject prefab, string name, bool active)
        {
            GameObject m = new GameObject(name) { layer = prefab.layer };
            // Start off before parenting, or OnEnable runs with no model to dress.
            m.SetActive(false);
            m.transform.SetParent(prefab.transform, false);
            m.AddComponent<WearState>();
            m.SetActive(active);
            return m;
        }

        private void OnEnable()
        {
            Transform model = transform.parent;
            if (model == null)
            {
                return;
            }
            // The search starts at the parent and includes inactive children, so it finds the view
            // even while the view is hidden.
            IDialModel view = model.GetComponentInChildren<IDialModel>(true);
            if (view != null)
            {
                view.SetWear(LevelOf(gameObject.name));
            }
        }
    }

    // Swaps a model's materials for worn copies. The shadow and the children of the chalk and
    // the guide keep theirs.
    internal static class WearLook
    {
        public static void Apply(
            Transform model, System.Collections.Generic.Dictionary<Renderer, Material> whole,
            int level)
        {
            // Level 0 with nothing recorded means the model was never dressed, so there is nothing
            // to put back.
            if (level <= 0 && whole.Count == 0)
            {
                return;
            }

            foreach (MeshRenderer r in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (Drawn(r.transform))
                {
                    continue;
                }
                if (!whole.TryGetValue(r, out Material m) || m == null)
                {
                    // First time: remember the original material, so it can be put back.
                    m = r.sharedMaterial;
                    if (m == null)
                    {
                        continue;
                    }
                    whole[r] = m;
                }
                // The worn material is always built from the recorded original, so calling again
                // with a new level does not stack wear on a material that is already worn.
                r.sharedMaterial = Mats.Worn(m, level);
            }
        }

        private static bool Drawn(Transform t)
        {
            if (t.name == "shadow")
            {
                return true;
            }
            Transform p = t.parent;
            return p != null && (p.name == "chalk" || p.name == "guide");
        }
    }
}
