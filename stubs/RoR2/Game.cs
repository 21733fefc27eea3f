// Stand-in for the game's language table, its load event, and the dialog and pickup picker UI.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    // The text for each token; a token with none shows as itself.
    public static class Language
    {
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string GetString(string token)
        {
            return token != null && strings.TryGetValue(token, out string text) ? text : token;
        }

        // A null text removes the token's text.
        public static void SetString(string token, string text)
        {
            if (text == null)
            {
                strings.Remove(token);
            }
            else
            {
                strings[token] = text;
            }
        }
    }

    public static class RoR2Application
    {
        // Invoked by the host once its catalogs are filled.
        public static Action onLoad;
    }

    public static class CommonLanguageTokens
    {
        public const string ok = "OK";
    }

    public class PickupPickerController : MonoBehaviour
    {
        // A mod's hook on SubmitChoice: it takes each pick first and hands it on through orig.
        public static Action<Action<PickupPickerController, int>, PickupPickerController, int> submitChoiceHook;

        // The options taken, in order.
        public readonly List<int> chosenOptions = new List<int>();

        private UI.PickupPickerPanel panelInstanceController;

        public void OpenPickerPanel()
        {
            panelInstanceController = new GameObject("PickupPickerPanel").AddComponent<UI.PickupPickerPanel>();
        }

        public void SubmitChoice(int choiceIndex)
        {
            if (submitChoiceHook != null)
            {
                submitChoiceHook(TakeChoice, this, choiceIndex);
            }
            else
            {
                TakeChoice(this, choiceIndex);
            }
        }

        private static void TakeChoice(PickupPickerController self, int choiceIndex)
        {
            self.chosenOptions.Add(choiceIndex);
        }
    }
}

namespace RoR2.UI
{
    public class PickupPickerPanel : MonoBehaviour
    {
    }

    // Dialogs open at once and stay listed in instancesList for the host to see.
    public class SimpleDialogBox
    {
        public static readonly List<SimpleDialogBox> instancesList = new List<SimpleDialogBox>();

        public TokenParamsPair headerToken;
        public TokenParamsPair descriptionToken;

        public static SimpleDialogBox Create(object owner)
        {
            SimpleDialogBox dialog = new SimpleDialogBox();
            instancesList.Add(dialog);
            return dialog;
        }

        public void AddCancelButton(string token)
        {
        }

        public struct TokenParamsPair
        {
            public string token;

            public TokenParamsPair(string token)
            {
                this.token = token;
            }
        }
    }
}
