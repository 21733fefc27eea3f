using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.UI;

namespace WiderBlasts
{
    // LookingGlass replaces PickupPickerController.SubmitChoice with a handler that
    // maps the picked index through its own option map. The mapped path is kept only
    // while the panel is open and the index lies inside that map; otherwise the pick
    // goes straight to the original handler.
    internal static class CommandPickFix
    {
        private static AccessTools.FieldRef<PickupPickerController, PickupPickerPanel> panelInstanceController;
        private static FieldInfo optionMapField;

        internal static void Apply(Harmony harmony)
        {
            try
            {
                // Looked up by name, so LookingGlass is not needed at build time; if it is absent,
                // nothing is patched and nothing is logged.
                Type commandItemCount = AccessTools.TypeByName("LookingGlass.CommandItemCount.CommandItemCountClass");
                if (commandItemCount == null)
                {
                    return;
                }
                MethodInfo target = AccessTools.Method(commandItemCount, "SubmitChoice",
                    new[] { typeof(Action<PickupPickerController, int>), typeof(PickupPickerController), typeof(int) });
                optionMapField = AccessTools.Field(commandItemCount, "optionMap");
                if (target == null || optionMapField == null)
                {
                    WiderBlastsPlugin.Log.LogInfo("Command pick fix: this LookingGlass version doesn't remap picks, not needed");
                    return;
                }
                // Returning true from the prefix runs LookingGlass's handler; returning false
                // skips it after orig has handled the pick.
                panelInstanceController = AccessTools.FieldRefAccess<PickupPickerController, PickupPickerPanel>("panelInstanceController");
                harmony.Patch(target, prefix: new HarmonyMethod(typeof(CommandPickFix), nameof(SubmitChoicePrefix)));
                WiderBlastsPlugin.Log.LogInfo("Command pick fix: LookingGlass command menu picks patched");
            }
            catch (Exception e)
            {
                WiderBlastsPlugin.Log.LogWarning(string.Format("Command pick fix could not patch LookingGlass: {0}", e));
            }
        }

        private static bool SubmitChoicePrefix(object __instance, Action<PickupPickerController, int> orig,
            PickupPickerController self, int index)
        {
            if (!WiderBlastsPlugin.CommandQueuePickFix.Value || !self)
            {
                return true;
            }
            // With the panel closed, the option map is not used.
            if (panelInstanceController(self))
            {
                // An index the map covers: let the replacement handler answer it.
                List<int> map = optionMapField.GetValue(__instance) as List<int>;
                if (map != null && index < map.Count)
                {
                    return true;
                }
            }
            orig(self, index);
            return false;
        }
    }
}
