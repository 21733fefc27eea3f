// Stand-in for Risk Of Options' options and their configs. Changing an option as a player would sets
// its config entry; pressing a button runs its action.
using System;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RoR2;
using UnityEngine.Events;

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        public string category;
        public string name;
        public string description;
    }

    public class StepSliderConfig : BaseOptionConfig
    {
        public float min;
        public float max;
        public float increment;
        public string FormatString;
    }

    public class ChoiceConfig : BaseOptionConfig
    {
    }

    public class InputFieldConfig : BaseOptionConfig
    {
        public SubmitEnum submitOn;
        public bool restartRequired;

        public enum SubmitEnum
        {
            /// <summary>
            /// Only this mode exists in this stub; Risk Of Options also offers other submit modes.
            /// </summary>
            OnExitOrSubmit
        }
    }

    public class CheckBoxConfig : BaseOptionConfig
    {
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public readonly ConfigEntryBase configEntry;
        public string category;
        public string name;
        public string description;
        public string nameToken;
        public string descriptionToken;

        protected BaseOption(ConfigEntryBase configEntry, string category, string name, string description)
        {
            this.configEntry = configEntry;
            this.category = category;
            this.name = name;
            this.description = description;
        }

        // What the menu shows.
        public string Name => Language.GetString(nameToken);
        public string Description => Language.GetString(descriptionToken);
    }

    public class StepSliderOption : BaseOption
    {
        public readonly StepSliderConfig config;

        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config)
            : base(configEntry, config.category, config.name, config.description)
        {
            this.config = config;
        }

        // The slider stops within min..max, on a step of increment from min.
        public void SetValue(float value)
        {
            double steps = Math.Round((Math.Clamp(value, config.min, config.max) - config.min) / (double)config.increment);
            configEntry.BoxedValue = (float)(config.min + steps * config.increment);
        }
    }

    public class ChoiceOption : BaseOption
    {
        public ChoiceOption(ConfigEntryBase configEntry, ChoiceConfig config)
            : base(configEntry, config.category, config.name, config.description)
        {
        }

        // A choice by the name the dropdown shows.
        public void SetChoice(string choice)
        {
            configEntry.BoxedValue = Enum.Parse(configEntry.SettingType, choice);
        }
    }

    public class StringInputFieldOption : BaseOption
    {
        public StringInputFieldOption(ConfigEntry<string> configEntry, InputFieldConfig config)
            : base(configEntry, config.category, config.name, config.description)
        {
        }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config)
            : base(configEntry, config.category, config.name, config.description)
        {
        }
    }

    public class GenericButtonOption : BaseOption
    {
        private readonly UnityAction onButtonPressed;

        public GenericButtonOption(string name, string category, string description, string buttonText, UnityAction onButtonPressed)
            : base(null, category, name, description)
        {
            this.onButtonPressed = onButtonPressed;
        }

        public string GetButtonLabelToken()
        {
            return nameToken + ".BUTTON";
        }

        public void Press()
        {
            onButtonPressed();
        }
    }
}
