/*
 * Describes one tooltip language: a code and display name that anyone can read, plus a dictionary
 * string visible only inside the assembly, all set once in a constructor only the assembly can
 * call.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace Simple.Settings.Wizard
{
    public class ToolTipLanguage
    {
        internal ToolTipLanguage(string code, string displayName, string dictionary)
        {
            Code = code;
            DisplayName = displayName;
            Dictionary = dictionary;
        }

        public string Code { get; private set; }
        public string DisplayName { get; private set; }
        internal string Dictionary { get; private set; }
    }
}
