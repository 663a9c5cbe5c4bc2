/*
 * Declares a second plugin attribute type, a button model with an ID and a display label, and
 * preset button lists for message windows.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BELBELIO.Core.Resources.Common;

namespace BELBELIO.Core.Resources.Views;

/// <summary>
/// This attribute is a separate type from BELBELIO_PluginAttribute. PluginBase looks up only the
/// latter, so a class marked with this one gets none of its values there.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class BELBELIO_Plugin : Attribute
{
    public BELBELIO_Plugin() { }

    public string Name { get; set; }
    public string TabName { get; set; }
    public string Version { get; set; }
    public string Description { get; set; }
    public string Author { get; set; }
}

/// <summary>
/// ButtonID is the lowercase key that tells which button was chosen, and ButtonText is the label.
/// </summary>
public class MessageWindowButton
{
    public string ButtonID { get; set; }
    public string ButtonText { get; set; }

    public MessageWindowButton(string buttonID, string buttonText)
    {
        ButtonID = buttonID;
        ButtonText = buttonText;
    }
}

/// <summary>
/// readonly stops reassignment of these fields, but each List stays mutable and is shared, so
/// adding or removing items changes the set for every user.
/// </summary>
public static class MessageWindowButtonSets
{
    public static readonly List<MessageWindowButton> YesNo = new()
            {
                new MessageWindowButton("yes", "Yes"),
                new MessageWindowButton("no", "No")
            };

    public static readonly List<MessageWindowButton> YesNoCancel = new()
            {
                new MessageWindowButton("yes", "Yes"),
                new MessageWindowButton("no", "No"),
                new MessageWindowButton("cancel", "Cancel")
            };

    public static readonly List<MessageWindowButton> TrueFalse = new()
            {
                new MessageWindowButton("true", "True"),
                new MessageWindowButton("false", "False")
            };

    public static readonly List<MessageWindowButton> OKCancel = new()
            {
                new MessageWindowButton("ok", "OK"),
                new MessageWindowButton("cancel", "Cancel")
            };

    public static readonly List<MessageWindowButton> OK = new()
            {
                new MessageWindowButton("ok", "OK")
            };
}
