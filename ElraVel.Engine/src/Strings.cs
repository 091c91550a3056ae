/*
 * Maps text keys to the English texts the windows show, filling in placeholders from the caller's
 * arguments. Callers pass a key such as Summary_Minutes and any values, and get back either the
 * formatted text or, for a key not in the table, the key itself with the values unused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ElraVel.Engine;

/// <summary>
/// The text the windows show, by key. Only English exists, so every language setting - "auto"
/// (follow Windows), "en" or any other - reads English. An unknown key is returned as it is, so a
/// missing text shows up as its key rather than as a blank.
/// </summary>
public static class Strings
{
    /// <summary>
    /// Keys are grouped by the window that uses them (Join_, Credentials_, Indicator_, Summary_)
    /// and match case-sensitively under the default comparer. Placeholders are filled by Get only
    /// when arguments are passed; SessionAudit.Summarize passes Summary_File and Summary_Files the
    /// count in {0} and a size already formatted as text in {1}.
    /// </summary>
    private static readonly Dictionary<string, string> English = new Dictionary<string, string>
    {
        ["Join_Window"] = "Set up ElraVel",
        ["Join_Title"] = "Connect to your server",
        ["Join_Prompt"] = "Paste the join code from the dashboard's \"Add a computer\" page, then press Connect.",
        ["Join_Connect"] = "Connect",
        ["Join_Cancel"] = "Cancel",
        ["Join_Advanced"] = "Advanced settings...",
        ["Join_Checking"] = "Checking the connection to {0}...",
        ["Join_NotSaved"] = "The join code could not be saved: {0}",
        ["Join_Unreachable"] = "This computer is set up for {0}, but the server did not answer.\n\nFinish anyway? Choose No to stay here and try again.",
        ["Join_Empty"] = "Paste the join code first.",
        ["Join_NotACode"] = "That is not a join code. A join code starts with \"PD1.\" - copy it again from the dashboard.",
        ["Join_BadAddress"] = "The join code does not contain a usable server address (http:// or https://). Make a new code on the dashboard.",
        ["Join_NoSecret"] = "The join code has no server secret in it. Make a new code on the dashboard.",
        ["Join_Damaged"] = "The join code is damaged or incomplete. Copy the whole code again from the dashboard.",

        ["Credentials_Window"] = "Allow remote help",
        ["Credentials_Explain"] = "Give these two numbers to the person helping you. Without them, nobody can connect to this computer.",
        ["Credentials_Id"] = "Your computer ID",
        ["Credentials_Password"] = "Password",
        ["Credentials_NewPassword"] = "New password",
        ["Credentials_Close"] = "Close",

        ["Indicator_Connected"] = "Connected: {0}",
        ["Indicator_Active"] = "Remote Session Active",
        ["Indicator_Disconnect"] = "Disconnect",
        ["Indicator_Chat"] = "Chat",

        ["Summary_Window"] = "Remote session ended",
        ["Summary_Heading"] = "The remote session has ended",
        ["Summary_Close"] = "Close",
        ["Summary_LessThanAMinute"] = "Support team was connected for less than a minute.",
        ["Summary_Minute"] = "Support team was connected for 1 minute.",
        ["Summary_Minutes"] = "Support team was connected for {0} minutes.",
        ["Summary_EndedByUser"] = "You ended the session.",
        ["Summary_IdleTimeout"] = "It was ended because nobody had used it for a while.",
        ["Summary_Error"] = "It ended because of an error.",
        ["Summary_File"] = "{0} file ({1}) was copied to this computer:",
        ["Summary_Files"] = "{0} files ({1}) were copied to this computer:",
        ["Summary_DeletedItem"] = "{0} item was deleted from this computer:",
        ["Summary_DeletedItems"] = "{0} items were deleted from this computer:",
    };

    public static string Get(string key, params object[] args)
    {
        // A key missing from the table comes back unchanged, so Get never returns null and any
        // arguments are dropped.
        if (!English.TryGetValue(key, out var text))
            return key;
        // With no arguments the text is returned as stored, braces included, so
        // Get("Join_Checking") yields "Checking the connection to {0}...". With arguments,
        // string.Format fills the placeholders in the current culture: Get("Summary_Minutes", 5)
        // gives "Support team was connected for 5 minutes.". A text with more placeholders than
        // arguments makes string.Format throw.
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }
}
