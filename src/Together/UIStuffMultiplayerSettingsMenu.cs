/*
 * A Harmony postfix on SettingsMenu.Start narrows the existing tab buttons and clones the last one
 * as a multiplayer tab. That tab selects its own index and builds the page. BuildMPSettingsUI
 * walks UIMainMenu's settings tabs and adds a header, rows built by reflection from each tab's
 * fields, and per-tab extras: a chat keybind, a microphone picker with a loopback test and
 * visualizer, a deactivate button and the bug report builder. Every row passes through
 * SetupSetting, which stacks it below the running contentHeight and adds it to spawnedSettings. A
 * MultiplayerSettingsHandler created with the page refreshes the visualizer and the deactivate
 * button each frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CasualtiesTogetherUtils;
using TMPro;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Together
{
	[HarmonyLib.HarmonyPatch(typeof(SettingsMenu), nameof(SettingsMenu.Start))]
	public static class SettingsMenu_Start_MultiplayerPatch
	{
		/// <summary>
		/// Holds 100 until the postfix runs, then becomes the button count after the clone is
		/// added; for example, four original tabs give 5.
		/// </summary>
		internal static int multiplayerSettingsMenuTabIndex = 100;
		private static Button multiplayerTabButton = null;

		public static List<GameObject> spawnedSettings => SettingsMenu.instance.spawnedSettings;
		public static RectTransform content => SettingsMenu.instance.content;


		private static void Postfix(SettingsMenu __instance)
		{
			SettingsMenu smenu = __instance;

			Button MainMenuTab = smenu.buttons.LastOrDefault();
			if (MainMenuTab == null) return;

			RectTransform MainMenuTabTransform = (RectTransform)MainMenuTab.transform;
			Vector2 originalMenuMainPos = MainMenuTabTransform.anchoredPosition;

			// With a last tab 197 wide and four buttons, (197 + 3) / 5 = 40: every button loses 40
			// of width and moves left by 40 * (i + 0.5), so 20 for the first and 140 for the
			// fourth.
			float btnWidth = (MainMenuTabTransform.sizeDelta.x + 3) / (smenu.buttons.Count() + 1);
			Vector2 _shift = new Vector2(btnWidth, 0f);

			for (int i = 0; i < smenu.buttons.Count(); i++)
			{
				RectTransform srect = (RectTransform)smenu.buttons[i].transform;
				srect.sizeDelta -= _shift;
				srect.anchoredPosition -= (_shift * (i + 0.5f));
			}

			// The clone is made after the shrink loop, so it inherits the reduced width; its
			// position is replaced below with the old last position plus 20 in the example.
			Button go = UnityEngine.Object.Instantiate(MainMenuTab, MainMenuTab.transform.parent, false);
			go.name = "CasualtiesMP_SettingsTab";
			multiplayerTabButton = go;

			Button btn1 = go.GetComponent<Button>();
			RectTransform rect = (RectTransform)btn1.transform;
			smenu.buttons.Add(go);

			multiplayerSettingsMenuTabIndex = smenu.buttons.Count();

			btn1.onClick.RemoveAllListeners();
			rect.anchoredPosition = originalMenuMainPos + (_shift * 0.5f);

			TextMeshProUGUI tmpro = btn1.GetComponentInChildren<TextMeshProUGUI>(true);
			UILocalizer locale = btn1.GetComponentInChildren<UILocalizer>(true);
			if (tmpro != null)
			{
				tmpro.text = Lang.Get("multiplayer");
			}
			if (locale != null)
			{
				// Dropping the cloned localizer component leaves the "multiplayer" label set above
				// as the clone's text.
				GameObject.Destroy(locale);
			}

			btn1.onClick.AddListener(OnMultiplayerTabClick);
		}

		public static void OnMultiplayerTabClick()
		{
			SettingsMenu.instance.SelectTab(multiplayerSettingsMenuTabIndex);
			BuildMPSettingsUI();

			if (multiplayerTabButton != null)
			{
				// The open sprite is applied after SelectTab and the page build have run.
				multiplayerTabButton.GetComponent<Image>().sprite = SettingsMenu.instance.buttonOpen;
			}
		}


		/// <summary>
		/// On the bug report tab this is invoked with no arguments; while it is null, that tab gets
		/// only its header and field rows.
		/// </summary>
		internal static Delegate bugreportFunctionCreator = null;


		// Voicechat
		private static RectTransform VCVizRectTransform = null;

		// Deactivate mod
		internal static GameObject DeactivateButton = null;

		// Updateable text
		public static GameObject UpdateButton = null;
		public static TextMeshProUGUI UpdateStatusText = null;

		// This time we actually use it.
		public static float contentHeight = 0f;


		/// <summary>
		/// Lays out every settings group top to bottom. total aliases contentHeight, each
		/// SetupSetting call adds its row height to it, and the total becomes the scroll content
		/// height.
		/// </summary>
		private static void BuildMPSettingsUI()
		{
			// The height restarts from zero on every build, and the ref alias lets each
			// SetupSetting call grow the static value directly.
			contentHeight = 0f;
			ref float total = ref contentHeight;

			// The handler object is parented into the content and tracked in spawnedSettings
			// alongside the rows.
			GameObject handler = new GameObject("MpSetHandler", typeof(MultiplayerSettingsHandler));
			handler.transform.SetParent(content.transform);
			spawnedSettings.Add(handler);

			foreach (UIMainMenu.SettingsTab tab in UIMainMenu.SettingsTab.tabs)
			{
				if (tab == UIMainMenu._language_setting_tab) continue;

				var fields = UIMainMenu.GetSettingsFromStaticClass(tab.settings_origin);

				// The leading spaces pad the header text inside the reused button prefab.
				string text = "     " + Lang.Get(in tab.name);
				CreateSettingButton(in text, ref total, out var header, out var button, out var txt);
				if (txt != null)
				{
					txt.fontSize += 10f;
					txt.horizontalAlignment = HorizontalAlignmentOptions.Center;
					txt.color = Color.cyan;
					button.GetComponent<Image>().color = Color.cyan;
				}
				if (header != null)
				{
					header.name = tab.name;
				}
				if (button != null)
				{
					// Removing the Button component turns the header row into a plain label.
					Component.Destroy(button);
				}

				CreateSettingFields(fields, ref total);

				if (tab == UIMainMenu._chat_setting_tab)
				{
					Chat.ShowChat();
					CreateKeybindSetting("casualtiestogether_chat", "mmst_chatkeybind", ref total);
				}
				else if (tab == UIMainMenu._voip_setting_tab)
				{
					string starting_mic = Voicechat.GetMic();
					int starting_index = Array.IndexOf(Microphone.devices, starting_mic);
					// IndexOf returns -1 when the saved microphone is no longer listed, so
					// selection falls back to the first entry.
					if (starting_index == -1) { starting_index = 0; }

					GameObject dropdown = Utils.Create("Special/GameSettingDropdown", content);

					List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>();
					if (Microphone.devices.Length == 0)
					{
						// With no devices, the single OS default entry sits at index 0.
						options.Add(new TMP_Dropdown.OptionData(Lang.Get("mmst_mike_osdefault")));
					}
					else
					{
						foreach (string str in Microphone.devices)
						{
							options.Add(new TMP_Dropdown.OptionData(str));
						}
					}

					TMP_Dropdown dd = dropdown.transform.GetChild(1).GetComponent<TMP_Dropdown>();

					dd.AddOptions(options);
					dd.SetValueWithoutNotify(starting_index);
					dd.onValueChanged.AddListener((i) =>
					{
						// ElementAtOrDefault yields null for an index outside the device list,
						// such as 0 when it is empty, so selecting the OS default entry never
						// calls SetMicrophone.
						string mic = Microphone.devices.ElementAtOrDefault(i);
						if (mic != null) Voicechat.SetMicrophone(mic);
					});

					RectTransform rect = dd.GetComponent<RectTransform>();
					rect.offsetMin = new Vector2(0f, rect.offsetMin.y);
					// The dropdown's left edge moves to the row's horizontal center, so it fills
					// only the right half.
					rect.anchorMin = new Vector2(0.5f, rect.anchorMin.y);

					SetupSetting(dropdown, Lang.Get("mmst_mike"), null, ref total);

					var scrollrect = rect.GetComponentInChildren<ScrollRect>(true);
					if (scrollrect != null)
					{
						scrollrect.vertical = true;
						// The sensitivity is raised to 21 only while it still holds 1, leaving any
						// other value untouched.
						if (scrollrect.scrollSensitivity == 1f) scrollrect.scrollSensitivity += 20f;
						
						if (scrollrect.viewport != null)
						{
							// The option viewport grows 400 units taller, so more devices show
							// before scrolling.
							scrollrect.viewport.sizeDelta += new Vector2(0f, 400f);
						}
					}

					CreateKeybindSetting("casualtiestogether_voicechat", "mmst_vckeybind", ref total);



					CreateSettingButton("     " + Lang.Get("mmst_mike_test"), ref total,
						out var gobj, out var buttonthing, out var mikeTestText);

					// The click lambda captures this variable, not its current value; it is
					// assigned further down, and the null check covers any click before that.
					RawImage rimg = null;

					if (mikeTestText != null) mikeTestText.horizontalAlignment = HorizontalAlignmentOptions.Center;
					if (buttonthing != null)
					{
						buttonthing.onClick.AddListener(() =>
						{
							// Each click flips loopback, swaps the label between its test and
							// testing texts, and shows or hides the visualizer to match.
							Voicechat.ENABLE_LOCAL_LOOPBACK = !Voicechat.ENABLE_LOCAL_LOOPBACK;

							mikeTestText.text = "     " + (Voicechat.ENABLE_LOCAL_LOOPBACK ?
								Lang.Get("mmst_mike_testing") :
								Lang.Get("mmst_mike_test"));

							if (rimg != null)
								rimg.gameObject.SetActive(Voicechat.ENABLE_LOCAL_LOOPBACK);
							Util.PlayUISound(PlayerCamera.UISoundType.Success2, 1);
						});
					}

					gobj.name = "mmst_mike_test";

					UIMainMenu.ResetSettingsVOIPVisualiser();

					GameObject vcviz = new GameObject("hello vro");
					VCVizRectTransform = vcviz.AddComponent<RectTransform>();

					VCVizRectTransform.SetParent(gobj.transform);
					VCVizRectTransform.SetStretch();
					// After stretching, moving the left anchor to 0.5 keeps the visualizer in the
					// right half of the test button.
					VCVizRectTransform.anchorMin = new Vector2(0.5f, 0f);

					rimg = vcviz.AddComponent<RawImage>();
					rimg.gameObject.SetActive(Voicechat.ENABLE_LOCAL_LOOPBACK);

					UIBullshit.main.egg = vcviz.AddComponent<ECGVisualizer>();

					Vector2 size = RectTransformUtility.PixelAdjustRect(VCVizRectTransform, VCVizRectTransform.GetComponentInParent<Canvas>()).size;
					// The texture is half the rect's pixel size; for example, 400 by 60 pixels
					// gives 200 by 30.
					UIBullshit.main.egg.textureSize = KM.ToInt(size * 0.5f);
					UIBullshit.main.egg.followBody = false;
				}
				else if (tab == UIMainMenu._general_setting_tab)
				{
					string text2 = Lang.Get("mmst_button_deactivate_mp");

					// The row is written into the static DeactivateButton, which
					// MultiplayerSettingsHandler polls to enable or disable it.
					CreateSettingButton(in text2, ref total, out DeactivateButton, out var butt, out _);

					butt.onClick.AddListener(() =>
					{
						// The flag is saved before the restart, so it is already stored when the
						// game starts again.
						PlayerPrefsExtended.SetBool("CasualtiesMP_FORCE_DISABLE_MP_MOD", true);
						PlayerPrefs.Save();
						Plugin.RestartGame();
					});

					RectTransform rect = DeactivateButton.GetComponent<RectTransform>();
					rect.offsetMin += Vector2.one * 10f;
					// Insets the button 10 units on every side.
					rect.offsetMax -= Vector2.one * 10f;

					UIMainMenu.BuildUpdateButton?.Invoke();
				}
				else if (tab == UIMainMenu._bugreport_setting_tab)
				{
					if (bugreportFunctionCreator != null)
						bugreportFunctionCreator.DynamicInvoke();
				}

				// Leaves a 60-unit gap after each tab's group.
				total += 60f;
			}

			var c = SettingsMenu.instance.content;
			// The accumulated total becomes the scroll content height, so every row can be
			// reached.
			c.sizeDelta = new Vector2(c.sizeDelta.x, total);
		}

		private static void CreateKeybindSetting(in string setting, in string text, ref float total)
		{
			var keybind = Settings.Get<SettingKeybind>(setting);
			// The input prefab's second child holds the button, and its text shows the bound key.
			GameObject test = Utils.Create("Special/GameSettingInput", content);

			Button button = test.transform.GetChild(1).GetComponent<Button>();
			TextMeshProUGUI txt = button.GetComponentInChildren<TextMeshProUGUI>();

			txt.text = keybind.GetDisplayString();
			button.onClick.AddListener(() =>
			{
				// The coroutine runs on the button and receives the text so that text can show the
				// new key; it stops if the button is disabled or destroyed.
				button.StartCoroutine(
					SettingsMenu.instance.WaitForKeyPress(keybind, txt)
				);
				Util.PlayUISound(PlayerCamera.UISoundType.Success2, 1);
			});

			SetupSetting(test, Lang.Get(in text), null, ref total);
		}

		public static void CreateSettingButton(in string str, ref float total, out GameObject g, out Button button, out TextMeshProUGUI text)
		{
			// The language-row prefab serves as a generic button row; its listeners are cleared,
			// and the returned button is null when the prefab has none.
			g = Utils.Create("Special/GameSettingLanguage", content);
			if (g.TryGetComponent(out button))
			{
				button.onClick.RemoveAllListeners();
			}

			text = g.transform.GetChild(0).GetComponent<TextMeshProUGUI>();

			SetupSetting(g, str, null, ref total);
		}

		private static void CreateSettingFields(List<FieldInfo> fields, ref float total)
		{
			foreach (FieldInfo field in fields)
			{
				var attr = field.GetAttribute<SettingDeclarerThingyBaseAttribute>(true);
				if (attr == null) continue;

				// Without an explicit name, a field Volume in Ns.Foo becomes
				// "setting_Ns.Foo_Volume", since the Type converts to its full name; the
				// description key appends "_desc".
				string name = attr.n ?? ("setting_" + field.DeclaringType + "_" + field.Name);
				string desc = name + "_desc";

				string text = Lang.Get(in name);
				Lang.TryGet(in desc, out string tooltip);

				GameObject test = null;

				if (attr is SettingDeclarerThingyFloatAttribute setfloat)
				{
					float val = (float)field.GetValue(null);
					test = Utils.Create("Special/GameSettingFloat", content);

					Slider s = test.transform.GetChild(1).GetComponent<Slider>();
					s.minValue = setfloat.min;
					s.maxValue = setfloat.max;
					// Setting values without notifying avoids calling Save while the page is being
					// built.
					s.SetValueWithoutNotify(val);

					test.transform.GetChild(2).GetComponent<TextMeshProUGUI>().text = setfloat.GetDisplayString(field);

					s.onValueChanged.AddListener((x) =>
					{
						setfloat.Save(field, x);
						test.transform.GetChild(2).GetComponent<TextMeshProUGUI>().text = setfloat.GetDisplayString(field);
					});
				}
				else if (attr is SettingDeclarerThingyChoiceAttribute c_attr)
				{
					// The stored value is converted to an int and used directly as the dropdown
					// index, so choice order must match.
					int val = ConversionUtility.ConvertTo<int>(field.GetValue(null));
					var choices = new List<string>(c_attr.choices).Select((x) => Lang.Get(in x));

					test = Utils.Create("Special/GameSettingDropdown", content);
					List<TMP_Dropdown.OptionData> ops = new List<TMP_Dropdown.OptionData>();
					foreach (string str in choices)
					{
						ops.Add(new TMP_Dropdown.OptionData(str));
					}

					test.transform.GetChild(1).GetComponent<TMP_Dropdown>().AddOptions(ops);
					test.transform.GetChild(1).GetComponent<TMP_Dropdown>().SetValueWithoutNotify(val);
					test.transform.GetChild(1).GetComponent<TMP_Dropdown>().onValueChanged.AddListener((x) =>
					{
						c_attr.Save(field, x);
						UIMainMenu.CommitSkinSetting(field);
					});
				}
				else if (attr is SettingDeclarerThingyBoolAttribute b_attr)
				{
					bool val = (bool)field.GetValue(null);
					test = Utils.Create("Special/GameSettingBool", content);

					test.transform.GetChild(1).GetComponent<Toggle>().SetIsOnWithoutNotify(val);
					test.transform.GetChild(1).GetComponent<Toggle>().onValueChanged.AddListener((x) =>
					{
						b_attr.Save(field, x);
						UIMainMenu.CommitSkinSetting(field);
					});
				}
				else
				{
					// An unknown attribute type gets no prefab and no row, so the layout total is
					// unchanged.
					log.warn("Unknown setting: " + name);
					continue;
				}

				test.name = name;

				SetupSetting(test, in text, in tooltip, ref total);
			}
		}


		/// <summary>
		/// Child 0 of every setting prefab is the name label, and it also carries the tooltip.
		/// </summary>
		public static void SetSettingNameAndTooltip(GameObject g, in string setName, in string setDesc)
		{
			g.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text = setName;

			UITooltip tt = g.transform.GetChild(0).gameObject.GetOrAddComponent<UITooltip>();
			// Texts arrive already localized, so the tooltip skips its own lookup; a null
			// description leaves any existing tipDesc in place.
			tt.skipLocale = true;
			tt.tipName = setName;
			if (setDesc != null) tt.tipDesc = setDesc;
		}

		public static void SetupSetting(GameObject g, in string setName, in string setDesc, ref float total)
		{
			SetSettingNameAndTooltip(g, in setName, in setDesc);

			// The row's center is placed half a height below the running total. For example, total
			// 120 and height 50 give y -145 and total 170.
			g.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -total - g.GetComponent<RectTransform>().sizeDelta.y * 0.5f);
			total = total + g.GetComponent<RectTransform>().sizeDelta.y;

			// Every placed row is added to spawnedSettings, the same list that holds the handler
			// object.
			spawnedSettings.Add(g);
		}
	}

	/// <summary>
	/// Per-frame companion that lives in the settings content for as long as the page does.
	/// </summary>
	internal class MultiplayerSettingsHandler : MonoBehaviour
	{
		private void Update()
		{
			if (UIBullshit.main.egg != null && UIBullshit.main.egg.tex != null && UIBullshit.main.egg.gameObject.activeInHierarchy)
			{
				if (UIBullshit.main.egg.writeX != UIMainMenu.last_writeX)
				{
					// When the visualizer's write column moves, the column is recorded and its
					// write height reset, and the flip-flop toggles once per change.
					UIMainMenu.last_writeX = UIBullshit.main.egg.writeX;
					UIBullshit.main.egg.writeHeight = 0;
					UIMainMenu.writeX_flipflop = !UIMainMenu.writeX_flipflop;
				}
			}

			if (SettingsMenu_Start_MultiplayerPatch.DeactivateButton != null && 
				SettingsMenu_Start_MultiplayerPatch.DeactivateButton.activeInHierarchy)
			{
				// Deactivation is allowed only while networking is stopped and no world is loaded,
				// and the tooltip text switches to explain which case applies.
				bool canDeactivate = Net.IsRunning == false && Util.IsInWorld() == false;

				var butt = SettingsMenu_Start_MultiplayerPatch.DeactivateButton.GetComponent<Button>();
				if (butt != null) butt.interactable = canDeactivate;

				var tooltip = SettingsMenu_Start_MultiplayerPatch.DeactivateButton.GetComponentInChildren<UITooltip>();
				if (tooltip != null) tooltip.tipDesc = 
						Lang.GetNoError(canDeactivate ? "mmst_button_deactivate_mp_desc" : "mmst_button_deactivate_mp_desc_disabled");
			}
		}
	}
}
