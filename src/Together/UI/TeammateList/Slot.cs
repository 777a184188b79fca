using UnityEngine;

namespace Together.UI.TeammateList
{
    /// <summary>One row of the teammate list: whose it is and the texts and icons last read for it.</summary>
    internal sealed class Slot
    {
        public ScavPlayer Player;
        public Body Body;
        public string Name = "";
        public string Blood = "";
        public string Mind = "";
        public string Satiety = "";
        public string Mood = "";
        /// <summary>The last line the player said, shortened.</summary>
        public string Yap = "";
        /// <summary>0 (fine) to 1 (dying): how red the row is tinted.</summary>
        public float Danger;
        public int MoodleCount;
        public readonly Sprite[] MoodleBack = new Sprite[10];
        public readonly Sprite[] MoodleIcon = new Sprite[10];
        public bool InRange;
        public bool TargetUnchipped;
        /// <summary>The reconcile pass that last saw this player.</summary>
        public int Stamp;
        public Color NameColor = Color.white;
        public int Species = -1;
        public Sprite Head;
        public Sprite HeadDetail;

        /// <summary>A teammate's vitals can be read only while both the viewer and the teammate carry their chip.</summary>
        public bool ChipReadable => !TeammateListHost.ViewerUnchipped && !TargetUnchipped;
    }
}
