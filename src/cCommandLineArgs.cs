/*
 * Parses the process command line into a fixed table of known switches and answers, per switch,
 * whether it was given and what words followed it. The constructor does all the work: it registers
 * the switches, reads the raw command text, splits it into switch fragments, marks matches, and
 * shows a help box if the help switch appeared. get_Selected and get_Data only read the results
 * afterwards.
 */
using Microsoft.VisualBasic;
using System;
using System.Collections;

namespace EposServer;

public class cCommandLineArgs
{
    /// <summary>
    /// eUnknown is never registered in the table, so get_Selected and get_Data return false and an
    /// empty string for it.
    /// </summary>
    public enum eCommandArg
    {
        eUnknown = 0,

        eRunFullScreen,
        eShowHelp
    };

    /// <summary>
    /// Holds cArg entries. Lookups scan in insertion order and stop at the first entry that
    /// matches.
    /// </summary>
    private ArrayList m_arrCommands = new();
    private bool m_bHelpShown;

    public cCommandLineArgs()
    {
        m_bHelpShown = false;

        m_arrCommands.Clear();
        m_arrCommands.Add(new cArg(eCommandArg.eRunFullScreen, "FULLSCREEN", "Run In FullScreen"));
        m_arrCommands.Add(new cArg(eCommandArg.eShowHelp, "?", ""));

        // A switch may start with either '-' or '/'. Both characters split the command text.
        var szSeparators = "-/";
        var szCommand = string.Empty;
        string[]? szSwitches = null;

        try
        {
            szCommand = Interaction.Command();
        }
        catch (Exception)
        {
            szCommand = string.Empty;
        }

        // If Interaction.Command yields nothing, the modMain arguments are joined with single
        // spaces into one string.
        if (szCommand.Length == 0 && modMain.CommandLineArgs != null)
        {
            foreach (var szItem in modMain.CommandLineArgs)
            {
                if (szCommand.Length > 0) szCommand += " ";
                szCommand += szItem;
            }
        }

        // For "/FULLSCREEN abc -?" the split gives "", "FULLSCREEN abc " and "?". The empty first
        // piece is skipped below.
        if (szCommand.Length > 0) szSwitches = szCommand.Split(szSeparators.ToCharArray());

        if (szSwitches != null && szSwitches.Length >= 0)
        {
            foreach (var szItem in szSwitches)
            {
                var szArg = string.Empty;
                var szData = string.Empty;

                if (szItem is { Length: > 0 })
                {
                    // The first word becomes the switch name. The remaining words, uppercased and
                    // space-joined, become its data, so "FULLSCREEN abc " yields "FULLSCREEN" and
                    // "ABC".
                    var szWords = szItem.Split(' ');
                    if (szWords != null)
                    {
                        try
                        {
                            szArg = szWords[0].ToUpper();
                        }
                        catch (Exception)
                        {
                        }

                        if (szWords.Length > 1)
                        {
                            try
                            {
                                for (var i = 1; i < szWords.Length; i++) szData = szData + szWords[i].ToUpper() + " ";
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    // Trimming drops the trailing space added after each data word and any space
                    // before the next separator.
                    szArg = szArg.Trim();
                    szData = szData.Trim();

                    // The comparison is exact, but szArg is already uppercased, so "fullscreen"
                    // still matches "FULLSCREEN". An unmatched fragment is ignored.
                    foreach (cArg? objArg in m_arrCommands)
                        if (objArg!.Command == szArg)
                        {
                            objArg.Selected = true;
                            objArg.Data = szData;

                            if (objArg.Type == eCommandArg.eShowHelp)
                            {
                                m_bHelpShown = true;
                                break;
                            }

                            break;
                        }
                }
            }
        }

        // Only entries with non-empty help text are listed. With the current table the box reads
        // "-FULLSCREEN  Run In FullScreen".
        if (m_bHelpShown)
        {
            var szText = string.Empty;
            foreach (cArg objArg in m_arrCommands)
                if (objArg.HelpText.Length > 0)
                    szText = szText + "-" + objArg.Command + "  " + objArg.HelpText + "\r\n";

            if (szText.Length > 0)
                Interaction.MsgBox(szText, MsgBoxStyle.ApplicationModal, "Command Args");
        }
    }

    public bool HelpShown => m_bHelpShown;

    /// <summary>
    /// Returns false both for a switch that was not given and for a type that is not registered.
    /// </summary>
    public bool get_Selected(eCommandArg eArg)
    {
        foreach (cArg? objArg in m_arrCommands)
            if (objArg!.Type == eArg)
                return objArg.Selected;

        return false;
    }

    public string get_Data(eCommandArg eArg)
    {
        foreach (cArg? objArg in m_arrCommands)
            if (objArg!.Type == eArg)
                return objArg.Data;

        return string.Empty;
    }

    /// <summary>
    /// One registered switch: its fixed type, name and help text, plus the Selected flag and Data
    /// the constructor fills in.
    /// </summary>
    public class cArg
    {
        public cArg(eCommandArg eType, string szCommand, string szHelpText)
        {
            m_eType = eType;
            m_szCommand = szCommand;
            m_szHelpText = szHelpText;
        }

        private eCommandArg m_eType;
        private string m_szData = string.Empty;
        private string m_szCommand = string.Empty;
        private string m_szHelpText = string.Empty;
        private bool m_bSelected;

        public string HelpText => m_szHelpText;
        public bool Selected
        {
            get => m_bSelected;
            set => m_bSelected = value;
        }

        public eCommandArg Type
        {
            get => m_eType;
            set => m_eType = value;
        }

        public string Data
        {
            get => m_szData;
            set => m_szData = value;
        }

        public string Command => m_szCommand;
    }
}
