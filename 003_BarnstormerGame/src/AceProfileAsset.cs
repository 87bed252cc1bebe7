using Barnstormer.Flight;
using UnityEngine;

namespace Barnstormer.Game
{
    /// <summary>
    /// One ace: his portrait, the <see cref="AceProfile"/> he fights with, and a defeat line.
    /// </summary>
    [CreateAssetMenu(menuName = "Barnstormer/Ace Profile")]
    public class AceProfileAsset : ScriptableObject
    {
        public Texture2D portrait;
        /// <summary>
        /// Created here so a new asset always starts with a profile to edit, never a null one.
        /// </summary>
        public AceProfile profile = new AceProfile();

        [TextArea] public string defeatLine = "Brandt is down.";
    }
}
