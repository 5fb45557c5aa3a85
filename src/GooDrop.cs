using UnityEngine;

namespace GooOnline {
    /// <summary>
    /// Online Goo Drop control.
    /// <para>Same as local goo drop control.</para>
    /// </summary>
    public class GooDrop : SlimeRenderable {
        /// <summary>
        /// Was this drop dropped by a player?
        /// </summary>
        public bool isPlayers;
        /// <summary>
        /// Index of goo drop.
        /// </summary>
        public int id;

        /// <summary>
        /// Grams of goo.
        /// </summary>
        public float mass = 0.1f;


        /// <summary>
        /// Give the drop a random translucent color and a random rotation of its mesh.
        /// </summary>
        private void Start() {
            color = Random.ColorHSV(0f, 1f, 0.5f, 1f, 0.45f, 0.95f);
            // Alpha is overridden so that every drop is equally translucent regardless of its
            // random color.
            color.a = 0.3f;
            meshObj.material.SetColor("_MainColor", color);
            meshObj.transform.localRotation = Quaternion.Euler(new Vector3(270f, Random.Range(0f, 360f), 0f));
        }


        /// <summary>
        /// Updates the mesh quality and objects scale to match its mass.
        /// <para>Same as Local goo drop pickup script.</para>
        /// </summary>
        public void UpdateMass() {
            // Quality steps up at masses 0.3 and 1, and the scale tracks the mass directly, so a
            // mass of 0.5 gives quality 1 and a scale of 0.5.
            if (mass < 0.3f) {
                meshQuality = 0;
            } else if (mass < 1f) {
                meshQuality = 1;
            } else {
                meshQuality = 2;
            }

            mtransform.localScale = Vector3.one * mass;
        }
    }
}
