using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// applies a heater's warming (or cooling) to nearby bodies on the server. a heater carrying this
// component applies itself every frame; Tick covers every other heater in the world.
namespace Together
{
    public class HeaterMultiplayerRewrite : MonoBehaviour
    {
        private Heater heater;

        private void Awake()
        {
            heater = GetComponent<Heater>();
        }

        private void Update()
        {
            // looked up again in case Awake found no Heater. A null heater is then ignored by
            // Apply.
            if (heater == null) heater = GetComponent<Heater>();
            Apply(heater);
        }

        // the apply runs every half-second, and the list of heaters is rebuilt every two
        // seconds, so a heater placed in between is picked up at the next scan.
        static readonly List<NetBody> _near = new List<NetBody>();
        static float _nextScan;
        static float _nextApply;
        static Heater[] _cached = System.Array.Empty<Heater>();

        // applies every heater that does not apply itself, on a running server only.
        internal static void Tick()
        {
            if (!Net.IsRunning || !Net.IsServer) return;
            // no heaters to look for before the world exists.
            if (!SharedMain.LocalWorldIsGenerated) return;

            var now = Time.unscaledTime;
            // unscaled time keeps this pass going even when the game's time scale is changed.
            if (now < _nextApply) return;
            _nextApply = now + 0.5f;

            if (now >= _nextScan)
            {
                // inactive heaters are included. Their own Update does not run, so the loop below
                // applies them even when they carry this component.
                _cached = FindObjectsByType<Heater>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                _nextScan = now + 2f;
            }

            for (var i = 0; i < _cached.Length; i++)
            {
                var heater = _cached[i];
                // a heater destroyed since the last scan compares equal to null and is passed
                // over.
                if (heater == null) continue;
                // an active heater with this component on it applies itself from its own Update.
                if (heater.gameObject.activeInHierarchy && heater.GetComponent<HeaterMultiplayerRewrite>() != null) continue;
                Apply(heater);
            }
        }

        // the warming work: bodies within maxDistance of the heater are moved toward desiredTemp
        // by tempLerpStrength at most every half-second, and their health is queued to be sent
        // to the clients.
        internal static void Apply(Heater heater)
        {
            if (heater == null) return;
            // a running client leaves this to the server; outside a round the heater still works.
            if (Net.IsRunning && !Net.IsServer) return;
            if (!heater.enabled) return;

            var distance = heater.maxDistance;
            // a max distance of 0.01 or less is treated as 10.
            if (distance <= 0.01f) distance = 10f;

            // a per-heater gate on scaled time. A heater reached by both Update and Tick is still
            // applied only once per half-second.
            if (Time.time - heater.lastTime <= 0.5f) return;
            heater.lastTime = Time.time;

            // one shared buffer, cleared on every call.
            _near.Clear();
            NetBody.GetBodiesInRadius(heater.transform.position, distance, _near);
            for (var i = 0; i < _near.Count; i++)
            {
                var nb = _near[i];
                if (nb == null) continue;
                var body = nb.body;
                if (body == null) continue;

                // a heater only raises temperature and a cooler only lowers it. For example, at 20
                // with a desired 40 and a strength of 0.1, one apply gives 22.
                var warming = heater.isHeater && body.temperature < heater.desiredTemp
                              || !heater.isHeater && body.temperature > heater.desiredTemp;
                if (!warming) continue;

                body.temperature = Mathf.Lerp(body.temperature, heater.desiredTemp, heater.tempLerpStrength);
                // health is only queued during a session. Outside one, the temperature change
                // alone is made.
                if (Net.IsRunning) MedicalSync.Server_QueueSendCharacterHealth(nb, true);
            }
        }
    }
}
