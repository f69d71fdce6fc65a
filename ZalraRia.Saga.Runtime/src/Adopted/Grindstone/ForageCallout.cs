namespace ZalraRia.Saga.Runtime.Adopted.Grindstone {
    using UnityEngine;

    /// <summary>Experience callouts floating over picked nodes.</summary>
    public static class ForageCallout {
        /// <summary>How high above the gathered node the text floats.</summary>
        private const float Height = 1.2f;

        /// <summary>Shows a text above a gathered node when callouts are enabled.</summary>
        public static void Show(Vector3 spot, string text) {
            if (ForagingSettings.ShowCallouts.Value) {
                // Lifted Height units above the spot so the text sits over the node.
                FloatingText.Show(spot + Vector3.up * Height, text);
            }
        }
    }
}
