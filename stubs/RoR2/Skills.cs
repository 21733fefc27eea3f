// Stand-in for the game's skills and survivors, filled by the host.
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public enum SkillSlot
    {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special
    }

    public class GenericSkill : MonoBehaviour
    {
        public Skills.SkillFamily skillFamily;
        public string skillName;
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;

        public SkillSlot FindSkillSlot(GenericSkill skillComponent)
        {
            if (!skillComponent) return SkillSlot.None;
            if (skillComponent == primary) return SkillSlot.Primary;
            if (skillComponent == secondary) return SkillSlot.Secondary;
            if (skillComponent == utility) return SkillSlot.Utility;
            if (skillComponent == special) return SkillSlot.Special;
            return SkillSlot.None;
        }
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public string displayNameToken;
        public bool hidden;
        public string cachedName;
    }

    public static class SurvivorCatalog
    {
        public static SurvivorDef[] orderedSurvivorDefs = new SurvivorDef[0];
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public SerializableEntityStateType activationState;
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants = new Variant[0];

        public struct Variant
        {
            public SkillDef skillDef;
        }
    }
}
