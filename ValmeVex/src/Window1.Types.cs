/*
 * Two private helper types nested in the main window. BlockUserPair describes who holds a block:
 * user name, user id and workstation, with text forms for display. CorrInfo pairs a number with a
 * correction flag, matching the Number and CorrPass values that FormAskNumeric2 exposes.
 */
using CommonWpfLib;
using CommonWpfLib.components;
using CommonWpfLib.utils.check;
using Microsoft.Win32;
using System.Resources;
using System.Collections.Generic;
using WpfFormsLib.classes;
using WpfFormsLib.classes.procInfos;
using WpfFormsLib.classes.nabivalka.abn;
using WpfFormsLib.classes.nabivalka.dirs;
using WpfFormsLib.forms;
using System.Windows;
using System.Data.Common;
using static WpfFormsLib.engineLib;
using System.Runtime.CompilerServices;
using System.Windows.Controls.Primitives;
using Label = System.Windows.Controls.Label;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using CommonWpfLib.utils;

namespace ValmeVex
    
{
    public partial class Window1 : Window
    {
        private class BlockUserPair
        {
            public string BlockId { get; set; }

            public string UserName { get; set; }

            public string UserId { get; set; }

            public string work { get; set; }

            /// <summary>
            /// Joins the id and work with no separator. For example, UserId "12" and work "WS1"
            /// give "12WS1".
            /// </summary>
            public string UserAndWorkst
            {
                get { return UserId + work; }
            }
          
            internal string getWhoBlockedWithoutBracets()
            {
                // Example: UserName "admin" and work "WS1" give "admin/WS1".
                return UserName + "/" + work;
            }

            internal string getWhoBlocked()
            {
                // Wraps the user/work text in parentheses after a leading space, for example "
                // (admin/WS1)", so it can be appended directly to other text.
                return " (" + getWhoBlockedWithoutBracets() + ")";
            }
        }

        /// <summary>
        /// The Tag of a cbDir1 item: a direction and the processors of its forms.
        /// </summary>
        private class DIR_KEEPER
        {
            public DirGeneric Dir { get; set; }

            public List<ProcInfo> ProcInfoList { get; set; }
        }

        private class CorrInfo
        {
            public CorrInfo(int n, bool c)
            {
                Number = n;
                PassCorr = c;

            }

            /// <summary>
            /// With this constructor PassCorr keeps its default value of false.
            /// </summary>
            public CorrInfo(int n)
            {
                Number = n;
            }

            public int Number { get; set; }

            public bool PassCorr { get; set; }
        }
    }
}
