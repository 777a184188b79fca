/*
 * Reads and writes a building entity's health through reflection and exposes it as the GetHealth
 * and SetHealth extension methods. The static constructor looks up the health field and the
 * CheckDamage method once, and SetHealth can follow each write with a CheckDamage call.
 */
using System;
using System.Reflection;
using CasualtiesTogetherUtils;

namespace Together
{
    public static class BuildingEntityGetters
    {
        private static readonly FieldInfo _fieldHealth;
        private static readonly MethodInfo _methodCheckDamage;
        static BuildingEntityGetters()
        {
            _fieldHealth = Util.GetField<BuildingEntity>(new string[]
            {
                "_health",
                "health"
            });

            _methodCheckDamage = Util.GetMethod<BuildingEntity>(new string[]
            {
                "CheckDamage"
            });
            // A missing health field throws inside the static constructor, so every later use of
            // this class fails with a TypeInitializationException.
            if (_fieldHealth == null)
            {
                throw new Exception($"{typeof(BuildingEntity)} health wasn't found");
            }

            if (_methodCheckDamage == null && Util.GameIsFull())
            {
                log.error($"{typeof(BuildingEntity)} CheckDamage wasn't found");
            }
        }

        public static float GetHealth(this BuildingEntity b)
        {
            // The boxed value is unboxed straight to float, so the field's type must be exactly
            // float.
            return (float)_fieldHealth.GetValue(b);
        }
        public static void SetHealth(this BuildingEntity b, float value, bool checkDamage = true)
        {
            _fieldHealth.SetValue(b, value);
            if (checkDamage && _methodCheckDamage != null)
            {
                _methodCheckDamage.Invoke(b, new object[] {  });
            }
        }
    }
}
