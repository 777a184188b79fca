using System.Linq;
using Host;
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
    }
}
