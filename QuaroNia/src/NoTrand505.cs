/*
 * Reuses the NoTrand504 form unchanged and only reports its form version as 5.05.
 */
using QuaroNia;
using CommonLib.util;
using CommonWpfLib.utils;
using System.Windows.Controls;

namespace QuaroNia
{
    public class NoTrand505: NoTrand504
    {
        protected override string getVersForm()
        {
            return "5.05";
        }

    }
}
