/*
 * Carries a body's three skill levels and experience values across the network as a fixed-size
 * struct, and writes them back into a receiving body's skills. Apply tracks each Skills object it
 * has updated, so the first sync is silent and only later rises on the local player's body trigger
 * the level-up alert and sound.
 */
using CasualtiesTogetherUtils;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Together
{
    public struct CharacterSkillsStateSyncPacket : INetSerializeByMemcpy
    {
        /// <summary>
        /// Weak keys let tracked Skills objects be collected with their body; only the presence of
        /// a key matters.
        /// </summary>
        private static readonly ConditionalWeakTable<Skills, Skills> _applied = new ConditionalWeakTable<Skills, Skills>();

        public ushort skill_exp_STR;

        public ushort skill_exp_RES;

        public ushort skill_exp_INT;

        public ushort skill_STR;

        public ushort skill_RES;

        public ushort skill_INT;

        public CharacterSkillsStateSyncPacket(Body body)
        {
            Skills skills = body.skills;
            // Casts to ushort wrap values outside 0 to 65535, so 70000 arrives as 4464.
            skill_exp_STR = (ushort)skills.expSTR;
            skill_exp_RES = (ushort)skills.expRES;
            skill_exp_INT = (ushort)skills.expINT;
            skill_STR = (ushort)skills.STR;
            skill_RES = (ushort)skills.RES;
            skill_INT = (ushort)skills.INT;
        }

        public void Apply(Body body)
        {
            Skills skills = body.skills;
            // Old levels are captured before being overwritten so Notice can compare them.
            int oldSTR = skills.STR;
            int oldRES = skills.RES;
            int oldINT = skills.INT;
            bool first = FirstApply(skills);
            skills.STR = skill_STR;
            skills.RES = skill_RES;
            skills.INT = skill_INT;
            skills.expSTR = skill_exp_STR;
            skills.expRES = skill_exp_RES;
            skills.expINT = skill_exp_INT;
            skills.UpdateExpBoundaries();
            if (!first && Util.IsBodyLocal(body))
            {
                Notice(oldSTR, skills.STR, "strength");
                Notice(oldRES, skills.RES, "resilience");
                Notice(oldINT, skills.INT, "intelligence");
            }
        }

        private static bool FirstApply(Skills skills)
        {
            if (skills == null || _applied.TryGetValue(skills, out _))
            {
                return false;
            }
            _applied.Add(skills, skills);
            return true;
        }

        private static void Notice(int from, int to, string stat)
        {
            // Only increases alert, so a level going from 3 to 4 fills the placeholders with 3 and
            // 4.
            if (to > from && !(PlayerCamera.main == null))
            {
                PlayerCamera.main.DoAlert(Locale.GetOther("skillup").Replace("<>", Locale.GetOther(stat).ToLower()).Replace("<1>", from.ToString()).Replace("<2>", to.ToString()), false);
                Sound.Play("music/levelup", Vector2.zero, true, false, null, 1f, 1f, true, true);
            }
        }
    }
}
