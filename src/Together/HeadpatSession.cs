/*
 * Runs a client-side head-pat minigame between two networked players and applies its reward on the
 * server. Request opens a session when both bodies are alive, conscious, not carrying or
 * piggybacking each other, and within StartDistance. Each frame, Tick steers a simulated hand
 * toward the mouse, tests pixel overlap between the arm sprite and the target's head sprite, and
 * accumulates contact time, while Draw paints the vignette, head and arm frame in GUI coordinates.
 * After HoldSeconds of moving contact, Complete calls Finish directly on the host or sends a
 * "pat_done" command; Finish rechecks the pair, applies a per-victim buff with a cooldown, and
 * broadcasts "pat_fx" to the other clients. Session fields and cached textures are shared statics,
 * Close clears the session, and two Harmony prefixes suppress the local player's attacks while a
 * session is open.
 */
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together
{
    public static class HeadpatSession
    {
        /// <summary>
        /// Both distances are in world units and are compared squared in Near; the keep distance is
        /// larger than the start distance so a little drift after opening does not end the session.
        /// </summary>
        const float StartDistance = 5f;
        const float KeepDistance = 6.5f;
        const float HoldSeconds = 3f;
        /// <summary>
        /// Measured per victim player id against Time.realtimeSinceStartupAsDouble on the server.
        /// </summary>
        const double BuffCooldownSeconds = 300;
        const float TraumaRelief = 2.5f;
        const float MoodGain = 10f;
        /// <summary>
        /// Minimum raw mouse speed, in screen pixels per second, that counts as stroking.
        /// </summary>
        const float MoveSpeed = 40f;

        /// <summary>
        /// HandLimitGui clamps the hand target on each axis in canvas units around the screen
        /// center; HandRate is the number of fixed hand-simulation steps per second.
        /// </summary>
        const float HandLimitGui = 524f;
        const float HandRate = 60f;

        static bool _open;
        static NetBody _self;
        static NetBody _target;
        /// <summary>
        /// Seconds of qualifying contact so far; Complete fires once this reaches HoldSeconds.
        /// </summary>
        static float _held;
        static Vector2 _lastMouse;
        static bool _haveMouse;
        /// <summary>
        /// Index of the head sprite, always kept in 0..2 by Request.
        /// </summary>
        static int _species;

        /// <summary>
        /// Atlas of three arm frames placed side by side, each _armW by _armH texels; _armPix holds
        /// its pixels for hit testing.
        /// </summary>
        static Texture2D _arms;
        static Color32[] _armPix;
        static int _armW;
        static int _armH;

        static readonly Texture2D[] _heads = new Texture2D[3];
        static readonly Color32[][] _headPix = new Color32[3][];
        static Texture2D _vignette;

        /// <summary>
        /// Values are the time a buff was last granted, not a future ready time; BuffReady measures
        /// the cooldown from them.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<ushort, double> BuffReadyAt = new System.Collections.Generic.Dictionary<ushort, double>();

        /// <summary>
        /// Texel in each arm frame, measured from the frame's top-left, that ArmRect pins to the
        /// hand position; indexed by the frame from ArmFrame.
        /// </summary>
        static readonly Vector2[] ArmHot =
        {
            new Vector2(146f, 149f),
            new Vector2(127f, 139f),
            new Vector2(139f, 150f)
        };

        /// <summary>
        /// Hand position in canvas units relative to the screen center with y pointing up; HandGui
        /// converts it to GUI pixels.
        /// </summary>
        static Vector2 _handPos;
        static Vector2 _handVel;
        /// <summary>
        /// Fractional count of fixed hand steps still owed, carried across frames.
        /// </summary>
        static float _handSteps;

        /// <summary>
        /// Countdown to the next pat sound; _headKick is the head sprite's jolt offset, which Tick
        /// decays toward zero.
        /// </summary>
        static float _patWait;
        static Vector2 _headKick;

        public static bool Open => _open;

        /// <summary>
        /// True only while a session is open and the body is the one followed by the main camera,
        /// so other bodies are never blocked.
        /// </summary>
        public static bool Blocks(Body body)
        {
            return _open && body != null && PlayerCamera.main != null && PlayerCamera.main.body == body;
        }

        /// <summary>
        /// The server receives the text command "pat_done &lt;id&gt;", so args[1] holds the
        /// victim's net id; malformed or unknown ids are ignored.
        /// </summary>
        [CTPostInit]
        static void Init()
        {
            ServerMain.ServerCustomCommandsDict["pat_done"] = (plr, cmd, args) =>
            {
                if (plr == null || args == null || args.Length < 2 || !ushort.TryParse(args[1], out ushort id))
                    return;
                if (!NetBody.TryGetNetBodyFromId((knetid)id, out NetBody victim) || victim.plr == null)
                    return;
                Finish(plr, victim);
            };

            ClientMain.ClientCustomCommandsDict["pat_fx"] = (cmd, reader) =>
            {
                // Reads the ushort that Finish writes directly after the "pat_fx" name.
                reader.Get(out ushort id);
                if (!NetBody.TryGetNetBodyFromId((knetid)id, out NetBody victim))
                    return;
                PlayFx(victim);
            };
        }

        public static void Request(NetBody self, NetBody other)
        {
            // Ignores self-targeting, missing players and requests made while a session is already
            // open.
            if (_open || self == null || other == null || self == other || self.plr == null || other.plr == null)
                return;
            if (!Pattable(self.body) || !Pattable(other.body) || Tied(self, other))
                return;
            // The too-far alert is shown before the minigame check, so it appears even when
            // another minigame is running.
            if (!Near(self.body, other.body, StartDistance))
            {
                if (PlayerCamera.main != null)
                    PlayerCamera.main.DoAlert(Lang.Get("pat_far", false), false);
                return;
            }
            if (MinigameBase.main != null && MinigameBase.main.currentMinigame != null)
                return;

            _self = self;
            _target = other;
            _held = 0f;
            _haveMouse = false;
            _handPos = Vector2.zero;
            _handVel = Vector2.zero;
            _handSteps = 0f;
            _patWait = 0f;
            _headKick = Vector2.zero;
            // An out-of-range character type falls back to head 0; for example, charType 5 uses
            // headpat_head0.
            _species = other.body.charType;
            if (_species < 0 || _species > 2)
                _species = 0;
            _open = true;
            // If the arm frames fail to load, SpritesTouch always returns false and the session
            // can only end through cancel or distance.
            EnsureArt();
        }

        public static void Tick()
        {
            if (!_open)
                return;

            // Only the target's alive and conscious state is rechecked here; the patter's own body
            // only has to exist and stay within KeepDistance.
            if (_self == null || _target == null || _self.body == null || _target.body == null
                || !Pattable(_target.body) || !Near(_self.body, _target.body, KeepDistance))
            {
                Close();
                return;
            }

            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1))
            {
                Close();
                return;
            }

            Vector2 mouse = GuiMouse();
            float realDt = Time.unscaledDeltaTime;

            // The hand uses scaled delta time, so it freezes when the time scale is zero, while
            // timers and mouse speed use unscaled time.
            StepHand(Time.deltaTime);
            _headKick = Vector2.MoveTowards(_headKick, Vector2.zero, 70f * UiScale() * realDt);

            bool moving = false;
            // Speed comes from the raw mouse, not the simulated hand; a move of 2 pixels in 1/60 s
            // gives 120 px/s, which passes. The first frame of a session never counts as moving.
            if (_haveMouse && realDt > 0.0001f)
                moving = (mouse - _lastMouse).magnitude / realDt >= MoveSpeed;
            _lastMouse = mouse;
            _haveMouse = true;

            Rect zone = Zone();
            // Frame 1 is both the idle pose and the pose for an unpressed button, so only frames 0
            // and 2 can pat.
            int frame = ArmFrame(zone);
            bool movingHand = frame != 1;

            if (Input.GetMouseButton(0))
            {
                Rect headRect = HeadRect(zone);
                Rect armRect = ArmRect(zone, frame);
                bool touching = SpritesTouch(headRect, armRect, frame);

                if (touching && movingHand)
                {
                    // _patWait starts at zero, so the first contact sounds at once and later
                    // sounds follow every 1 to 1.5 seconds.
                    _patWait -= realDt;
                    if (_patWait <= 0f)
                    {
                        PlayPatSound();
                        _headKick = UnityEngine.Random.insideUnitCircle * (16f * UiScale());
                        _patWait = UnityEngine.Random.Range(1f, 1.5f);
                    }
                }

                // Losing contact while the button stays down pauses _held without clearing it;
                // only releasing the button resets progress.
                if (touching && movingHand && moving)
                {
                    _held += realDt;
                    if (_held >= HoldSeconds)
                    {
                        Complete();
                        return;
                    }
                }
            }
            else
            {
                _held = 0f;
                _patWait = 0f;
            }
        }

        public static void Draw()
        {
            if (!_open)
                return;
            EnsureArt();
            EnsureVignette();
            Rect zone = Zone();
            int frame = ArmFrame(zone);
            Rect headRect = HeadRect(zone);

            Color oldColor = GUI.color;
            GUI.color = Color.white;

            if (_vignette != null)
            {
                // The vignette is centered on the head and sized to reach the farthest screen edge
                // on each axis, so it always covers the whole screen.
                Vector2 glow = headRect.center;
                float reachX = Mathf.Max(glow.x, Screen.width - glow.x);
                float reachY = Mathf.Max(glow.y, Screen.height - glow.y);
                GUI.DrawTexture(new Rect(glow.x - reachX, glow.y - reachY, reachX * 2f, reachY * 2f), _vignette);
            }

            Texture2D head = _heads[Mathf.Clamp(_species, 0, 2)];
            if (head != null)
                GUI.DrawTexture(headRect, head);

            if (_arms != null && _armW > 0)
            {
                // scale is one third of the atlas width, so frame 2 samples u from 2/3 to 1.
                float scale = (float)_armW / _arms.width;
                Rect uv = new Rect(frame * scale, 0f, scale, 1f);
                GUI.DrawTextureWithTexCoords(ArmRect(zone, frame), _arms, uv);
            }

            GUI.color = oldColor;
        }

        static void Complete()
        {
            // References are copied first because Close nulls the session fields.
            NetBody victim = _target;
            NetBody self = _self;
            Close();
            if (self == null || victim == null || self.plr == null || victim.plr == null)
                return;

            // On the host, Finish runs locally with no network round trip.
            if (Net.IsServer)
            {
                Finish(self.plr, victim);
                return;
            }

            NetDataWriter w = Multiplayer.CreateNamedWriter("CustomCommand");
            // The id is sent as text so the server handler can parse it from args[1].
            w.Put("pat_done " + victim.netId.id.ToString(), 0);
            Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
        }

        static void Finish(ScavPlayer from, NetBody victim)
        {
            // Runs only on the server, which repeats the client's checks with the wider
            // KeepDistance before granting anything.
            if (!Net.IsServer || from == null || victim == null || from.body == null || victim.body == null || victim.plr == null)
                return;

            Body me = victim.body;
            if (!Pattable(from.body) || !Pattable(me) || !Near(from.body, me, KeepDistance))
            {
                from.Server_DoAlertSingle("<key:pat_far>", true);
                return;
            }

            double now = Time.realtimeSinceStartupAsDouble;
            // Patting oneself plays the effects but grants no buff; the cooldown is tracked per
            // victim, not per patter.
            if (me != from.body && BuffReady(victim.plr.playerId.id, now))
            {
                // For example, trauma 1.0 drops to 0 rather than going negative, and happiness 95
                // is capped at 100.
                me.traumaAmount = Mathf.Max(0f, me.traumaAmount - TraumaRelief);
                me.happiness = Mathf.Clamp(me.happiness + MoodGain, -100f, 100f);
                victim.last_mood = me.happiness;
                BuffReadyAt[victim.plr.playerId.id] = now;
                // Queues the updated health state for the clients.
                MedicalSync.Server_QueueSendCharacterHealth(victim, true);
            }

            PlayFx(victim);

            NetDataWriter w = Multiplayer.CreateNamedWriter("CustomCommand");
            w.Put("pat_fx", 0);
            w.Put(victim.netId.id);
            // The host already played the effect above, so it is left out of the broadcast.
            Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, ServerMain.AllClientIdsExceptHost);
        }

        static bool BuffReady(ushort id, double now)
        {
            // No entry means the victim has never been buffed or their entry has expired; expired
            // entries are removed so the dictionary does not keep them.
            if (!BuffReadyAt.TryGetValue(id, out double at))
                return true;
            if (now - at >= BuffCooldownSeconds)
            {
                BuffReadyAt.Remove(id);
                return true;
            }
            return false;
        }

        static void PlayFx(NetBody who)
        {
            if (who == null || who.body == null)
                return;
            // Plays the victim's bark, if the body has one, and the character-specific
            // "traderhugsuccess" speech lines.
            PantSound pants = who.body.GetComponent<PantSound>();
            if (pants != null)
                pants.Bark();
            if (who.body.talker == null)
                return;
            var lines = Locale.GetCharacter("traderhugsuccess", who.body.charType);
            if (lines != null && lines.Count > 0)
                Talker_Talk_MultiplayerPatch.Force(who.body.talker, lines, null, true, true);
        }

        static void Close()
        {
            // Hand position and step count are not cleared here; Request resets them when the next
            // session opens.
            _open = false;
            _self = null;
            _target = null;
            _held = 0f;
            _haveMouse = false;
            _handVel = Vector2.zero;
            _headKick = Vector2.zero;
            _patWait = 0f;
        }

        static void PlayPatSound()
        {
            Body body = _target != null ? _target.body : null;
            if (body == null)
                return;
            // The integer Random.Range excludes its upper bound, so this picks "backpack1" or
            // "backpack2", with pitch between 0.8 and 1.2.
            Sound.Play("backpack" + UnityEngine.Random.Range(1, 3).ToString(), (Vector2)body.transform.position, false, false, body.transform, 1f, UnityEngine.Random.Range(0.8f, 1.2f), false, false);
        }

        /// <summary>
        /// Chooses a frame from the hand's GUI height, where y grows downward. With the button held
        /// on a 1080-pixel screen, y ≥ 900 gives frame 2, y ≥ 540 gives frame 0, and anything
        /// higher on screen gives frame 1.
        /// </summary>
        static int ArmFrame(Rect zone)
        {
            if (!Input.GetMouseButton(0) || zone.height <= 1f || Screen.height <= 1f)
                return 1;
            float normalized = HandGui().y / Screen.height;
            if (normalized >= 1f - 1f / 6f) return 2;
            if (normalized >= 0.5f) return 0;
            return 1;
        }

        static Rect HeadRect(Rect zone)
        {
            // The head is three times the zone size and centered on the zone's bottom edge, so
            // only its upper half sits inside the zone.
            Rect head = new Rect(0, 0, zone.width * 3f, zone.height * 3f);
            head.center = new Vector2(zone.center.x, zone.yMax);
            head.position += _headKick;
            return head;
        }

        /// <summary>
        /// The arm is 2.625 times the zone size and is placed so the frame's hotspot lands on the
        /// hand. For example, at 2 screen pixels per texel, frame 0's left edge is hand.x − 292.
        /// </summary>
        static Rect ArmRect(Rect zone, int frame)
        {
            Vector2 hot = ArmHot[frame];
            float width = zone.width * 2.625f;
            float height = zone.height * 2.625f;
            float scaleX = _armW > 0 ? width / _armW : 1f;
            float scaleY = _armH > 0 ? height / _armH : 1f;
            Vector2 cursor = HandGui();
            return new Rect(cursor.x - hot.x * scaleX, cursor.y - hot.y * scaleY, width, height);
        }

        /// <summary>
        /// Samples the overlap of the two rects every 6 GUI pixels, maps each sample to a texel in
        /// both sprites, and reports contact when both texels have alpha above 40. Rows are flipped
        /// because pixel arrays start at the bottom row while GUI y grows downward.
        /// </summary>
        static bool SpritesTouch(Rect headRect, Rect armRect, int frame)
        {
            int species = Mathf.Clamp(_species, 0, 2);
            Color32[] headPix = _headPix[species];
            Texture2D headTex = _heads[species];
            if (headPix == null || headTex == null || _armPix == null || _armW <= 0 || _armH <= 0)
                return false;

            float minX = Mathf.Max(headRect.xMin, armRect.xMin);
            float minY = Mathf.Max(headRect.yMin, armRect.yMin);
            float maxX = Mathf.Min(headRect.xMax, armRect.xMax);
            float maxY = Mathf.Min(headRect.yMax, armRect.yMax);
            if (maxX - minX < 1f || maxY - minY < 1f)
                return false;
            if (headRect.width < 1f || headRect.height < 1f || armRect.width < 1f || armRect.height < 1f)
                return false;

            int headW = headTex.width;
            int headH = headTex.height;
            // Row stride of the atlas pixel array; the column adds frame × _armW to reach the
            // chosen frame.
            int atlasW = _armW * 3;

            for (float gy = minY; gy < maxY; gy += 6f)
            {
                int headRow = headH - 1 - Mathf.Clamp((int)((gy - headRect.y) / headRect.height * headH), 0, headH - 1);
                int armRow = _armH - 1 - Mathf.Clamp((int)((gy - armRect.y) / armRect.height * _armH), 0, _armH - 1);
                for (float gx = minX; gx < maxX; gx += 6f)
                {
                    int headCol = Mathf.Clamp((int)((gx - headRect.x) / headRect.width * headW), 0, headW - 1);
                    int armCol = frame * _armW + Mathf.Clamp((int)((gx - armRect.x) / armRect.width * _armW), 0, _armW - 1);

                    if (headPix[headRow * headW + headCol].a > 40 && _armPix[armRow * atlasW + armCol].a > 40)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A damped spring run at fixed 60 Hz steps, with at most 8 steps per call; any steps
        /// beyond that stay in _handSteps for later calls.
        /// </summary>
        static void StepHand(float dt)
        {
            Body me = _self != null ? _self.body : null;
            if (me == null || dt <= 0f)
                return;

            float scale = UiScale();
            Vector2 half = new Vector2(Screen.width, Screen.height) * 0.5f;
            // Shake grows with pain and shrinks by 6% per resilience point; at RESFrom10 10 only
            // 40% remains. The result is then scaled by the run's shake setting.
            float shakeBy = me.averagePain * Mathf.Clamp01(1f - me.skills.RESFrom10 * 0.06f) * ShakeForce();
            float st = Time.time;
            Vector2 shake = new Vector2(Mathf.PerlinNoise(st * 2.9f, st * 2.7f) - 0.5f,
                                        Mathf.PerlinNoise(st * 2.86f, st * 2.2f) - 0.5f) * shakeBy;

            // Mouse offset from the screen center, converted to canvas units, with y still
            // pointing up.
            Vector2 target = ((Vector2)Input.mousePosition - half) / scale + shake;
            target.x = Mathf.Clamp(target.x, -HandLimitGui, HandLimitGui);
            target.y = Mathf.Clamp(target.y, -HandLimitGui, HandLimitGui);

            // Consciousness, given in percent, scales both the spring and the responsiveness; at
            // zero the hand only coasts to a stop. Strength raises responsiveness.
            float consciousness = me.consciousness * 0.01f;
            float k = 0.25f * consciousness;
            float speedForce = (4f + me.skills.STRFrom10 * 0.3f) * consciousness;

            float period = 1f / HandRate;
            _handSteps += dt * HandRate;
            for (int guard = 0; _handSteps > 1f && guard < 8; guard++)
            {
                // Each step the velocity moves toward the clamped spring force, is damped by
                // 1.5/60, and then advances the position by velocity × 2 (period × 120).
                Vector2 force = Vector2.ClampMagnitude((target - _handPos) * k, 75f);
                _handVel = Vector2.Lerp(_handVel, force, speedForce * period);
                _handVel = Vector2.Lerp(_handVel, Vector2.zero, period * 1.5f);
                _handPos += _handVel * period * 120f;
                _handSteps--;
            }
        }

        static Vector2 HandGui()
        {
            float scale = UiScale();
            Vector2 half = new Vector2(Screen.width, Screen.height) * 0.5f;
            Vector2 real = half + _handPos * scale;
            // Flips y into GUI coordinates, where y grows downward.
            return new Vector2(real.x, Screen.height - real.y);
        }

        static float UiScale()
        {
            if (PlayerCamera.main == null || PlayerCamera.main.mainCanvas == null)
                return 1f;
            float raw = PlayerCamera.main.mainCanvas.transform.localScale.y;
            // Uses the main canvas's vertical scale and falls back to 1 when it is missing or
            // below 0.01.
            return raw < 0.01f ? 1f : raw;
        }

        static float ShakeForce()
        {
            try
            {
                // If the run setting lookup throws, the shake multiplier falls back to 1.
                return WorldGeneration.GetRunSettingFloat("minigamehandshake");
            }
            catch
            {
                return 1f;
            }
        }

        static void EnsureVignette()
        {
            if (_vignette != null)
                return;

            const int size = 256;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            Color[] px = new Color[size * size];
            float half = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // dx and dy run from −1 to 1 across the texture, so r is 0 at the center and
                    // about 1.41 at the corners.
                    float dx = (x - half) / half;
                    float dy = (y - half) / half;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);

                    float feather = 1f - Mathf.SmoothStep(0.05f, 1.15f, r);
                    // The ×3 saturates alpha wherever feather is at least about 0.18, so the
                    // center is fully opaque and the corners, where feather is 0, sit at 0.6.
                    float alpha = Mathf.Clamp01(Mathf.Lerp(0.2f, 0.94f, Mathf.Clamp01(feather)) * 3f);
                    px[y * size + x] = new Color(0f, 0f, 0f, alpha);
                }
            }

            tex.SetPixels(px);
            tex.Apply(false, true);
            _vignette = tex;
        }

        static Rect Zone()
        {
            float width = Screen.width * 0.42f;
            // The zone is 42% of the screen width with the arm frame's aspect ratio; for example,
            // 1920 pixels gives a width of 806.4. A fixed ratio is used before the art loads.
            float height = _armW > 0 ? width * ((float)_armH / _armW) : width * 0.40697673f;
            return new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
        }

        static Vector2 GuiMouse()
        {
            Vector3 m = Input.mousePosition;
            return new Vector2(m.x, Screen.height - m.y);
        }

        static bool Pattable(Body body)
        {
            return body != null && body.alive && body.conscious;
        }

        /// <summary>
        /// True when either player is carrying or piggybacking the other, in either direction.
        /// </summary>
        static bool Tied(NetBody a, NetBody b)
        {
            return a.piggybacking_on == b || b.piggybacking_on == a || a.carrying_person == b || b.carrying_person == a;
        }

        static bool Near(Body a, Body b, float max)
        {
            if (a == null || b == null)
                return false;
            // Compares squared 2D distance, ignoring z and avoiding a square root.
            return ((Vector2)a.transform.position - (Vector2)b.transform.position).sqrMagnitude <= max * max;
        }

        static void EnsureArt()
        {
            // _arms is set only after all three arm frames load; until then, every call reloads
            // all six files, including the heads.
            if (_arms != null)
                return;

            Texture2D one = Load("headpat_arm1.png");
            Texture2D two = Load("headpat_arm2.png");
            Texture2D three = Load("headpat_arm3.png");

            _heads[0] = Load("headpat_head0.png");
            _heads[1] = Load("headpat_head1.png");
            _heads[2] = Load("headpat_head2.png");

            if (one == null || two == null || three == null)
                return;

            _armW = one.width;
            _armH = one.height;
            Texture2D atlas = new Texture2D(_armW * 3, _armH, TextureFormat.RGBA32, false);
            atlas.filterMode = FilterMode.Bilinear;
            atlas.wrapMode = TextureWrapMode.Clamp;
            atlas.SetPixels(0, 0, _armW, _armH, one.GetPixels());
            atlas.SetPixels(_armW, 0, _armW, _armH, two.GetPixels());
            atlas.SetPixels(_armW * 2, 0, _armW, _armH, three.GetPixels());
            atlas.Apply(false, false);
            _arms = atlas;
            // Cached once so SpritesTouch can read alpha without querying the texture every frame.
            _armPix = atlas.GetPixels32();

            for (int i = 0; i < 3; i++)
            {
                if (_heads[i] != null)
                    _headPix[i] = _heads[i].GetPixels32();
            }
        }

        static Texture2D Load(string name)
        {
            // Returns null if the resource is missing or cannot be decoded; LoadImage resizes the
            // 2×2 placeholder to the image's size.
            byte[] bytes = CoopModAssets.ReadResource("textures." + name);
            if (bytes == null)
                return null;
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tex, bytes))
                return null;
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }

        [HarmonyPatch(typeof(Body), "Attack")]
        static class BlockAttack
        {
            /// <summary>
            /// Skips Body.Attack for the local body during a session and clears
            /// Body_Attack_CantHitPatch.ForceOnlyRetrieveAttackInfo before returning.
            /// </summary>
            static bool Prefix(Body __instance)
            {
                if (!Blocks(__instance))
                    return true;
                Body_Attack_CantHitPatch.ForceOnlyRetrieveAttackInfo = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Body), "DoUnarmedAttack")]
        static class BlockUnarmed
        {
            /// <summary>
            /// Returning false skips the unarmed attack for the local body while a session is open.
            /// </summary>
            static bool Prefix(Body __instance)
            {
                return !Blocks(__instance);
            }
        }
    }
}
