/*
 * Builds the mod's overlay interface on the main menu through one instance that is set when the
 * component wakes. Once the mod canvas exists, CreateMainUI runs the test builder and then adds a
 * dimmed full-screen "server_pause" label, stored in UIManager.modPauseTextObj so it is created at
 * most once.
 */
using System;
using CasualtiesTogetherUtils;
using HarmonyLib;
using LiteNetLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Unity.VisualScripting;

namespace Together
{
	public class NewNewMultiplayerUI : CasualtiesTogetherSingleton
	{
		public static NewNewMultiplayerUI main { get; private set; }

		private static GameObject mainUI = null;
		private static GameObject testUI = null;

		/// <summary>
		/// A second instance waking throws, so main always refers to the first one.
		/// </summary>
		void Awake()
		{
			if (main != null)
			{
				throw new Exception("man wtf is this bro");
			}
			else
			{
				main = this;
			}
		}


		private void UIManager_OnMainMenuLoad()
		{
			if (UIManager.modCanvasObj != null && mainUI == null)
			{
				CreateMainUI();
			}
		}

		public static void CreateMainUI()
		{
			if (mainUI == null)
			{
				CreateTestUI();
				BuildPauseTextUI();
			}
		}

		private static void BuildPauseTextUI()
		{
			// The existing label is reused, so repeated calls do not stack duplicate overlays.
			if (UIManager.modPauseTextObj == null)
			{
				UIManager.CreateLabelWithBackground(UIManager.modCanvasObj.transform,
					"server_pause", null, null, out UIManager.modPauseTextObj, out var tmpro, out var rt, out var bg);
				rt.pivot = Vector2.one * 0.5f;
				// Anchors from -0.1 to 1.1 stretch the label ten percent past every canvas edge,
				// so the backdrop covers the whole screen.
				rt.anchorMin = new Vector2(-0.1f, -0.1f);
				rt.anchorMax = new Vector2(1.1f, 1.1f);
				tmpro.raycastTarget = false;
				// Multiplying the color scales alpha too, giving black at 0.6 opacity.
				bg.color = Color.black * 0.6f;
			}
		}

		private static void CreateTestUI()
		{
		}
	}
}
