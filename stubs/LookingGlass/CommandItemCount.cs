// Stand-in for LookingGlass's command menu: it shows the options in its own order and maps each
// pick from the shown position back to the option's index before handing it on.
using System;
using System.Collections.Generic;
using RoR2;

namespace LookingGlass.CommandItemCount
{
    public class CommandItemCountClass
    {
        // Shown position to option index.
        public List<int> optionMap = new List<int>();

        public CommandItemCountClass()
        {
            PickupPickerController.submitChoiceHook = SubmitChoice;
        }

        public void SubmitChoice(Action<PickupPickerController, int> orig, PickupPickerController self, int index)
        {
            orig(self, optionMap[index]);
        }
    }
}
