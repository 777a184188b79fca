using System.Linq;
using BepInEx.Configuration;
using Host;
using TMPro;
using UnityEngine;
using Xunit;

namespace Together.Tests
{
    public class OptimiserTests
    {
        public OptimiserTests() => TestGame.Boot();

        [Fact]
        public void OnlyTheFirstHudDrawsEachFrame()
        {
            var first = new GameObject("hud1").AddComponent<UIBullshit>();
            var second = new GameObject("hud2").AddComponent<UIBullshit>();
            Frames.Run(3);
            Assert.Equal(3, first.hudDraws + second.hudDraws);
            Object.Destroy(first.gameObject);
            Object.Destroy(second.gameObject);
        }

        [Fact]
        public void ChoicePromptDrawsWithThePromptSkinAndRestoresIt()
        {
            var prompt = new GameObject("prompt").AddComponent<UIChoicePrompt>();
            UIChoicePrompt.prompt_show_progress = 1f;
            Frames.Step();
            UIChoicePrompt.prompt_show_progress = 0f;
            Object.Destroy(prompt.gameObject);
            Assert.Same(UIBullshit.promptButtonTexture, prompt.drawnButton);
            Assert.Same(UIBullshit.buttonTexture, GUI.skin.button.normal.background);
        }
    
        static int Lines(string part) { lock (TestGame.Log) return TestGame.Log.Count(l => l.Contains(part)); }

        [Fact]
        public void EvidenceLoggersWriteOnlyWhileTheirConfigOrVerboseIsOn()
        {
            Assert.True(Plugin.main.Config.TryGetEntry("Probe", "FindTheBug", out ConfigEntry<bool> probe));
            var label = new GameObject("evidence-label").AddComponent<TextMeshProUGUI>();
            Resources.Register("evidence/probe", new GameObject("probe-asset"));
            void Draw(int chars)
            {
                label.text = new string('a', chars);
                label.ForceMeshUpdate();
                Resources.Load<GameObject>("evidence/probe");
            }
            try
            {
                probe.Value = false;
                Multiplayer.verbose = false;
                Draw(200);
                Assert.Equal(0, Lines("tmp grow path=evidence-label"));
                Assert.Equal(0, Lines("kind=Load path=evidence/probe"));

                probe.Value = true;
                Draw(300);
                Assert.Equal(1, Lines("tmp grow path=evidence-label old=256 new=512"));
                Assert.Equal(1, Lines("load enter depth=1 kind=Load path=evidence/probe type=GameObject"));

                probe.Value = false;
                Multiplayer.verbose = true;
                Draw(600);
                Assert.Equal(1, Lines("tmp grow path=evidence-label old=512 new=1024"));
                Assert.Equal(2, Lines("load enter depth=1 kind=Load path=evidence/probe type=GameObject"));
            }
            finally
            {
                probe.Value = true;
                Multiplayer.verbose = false;
                Object.Destroy(label.gameObject);
            }
        }
    }
}
