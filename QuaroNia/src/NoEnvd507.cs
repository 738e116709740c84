/*
 * Sets the form version to 5.07 over NoEnvd506 and replaces the calculation of НалПУРасч_3 from
 * three section 3 lines. The ПризнакНП_r3 value selects which lines are subtracted from
 * СумНалИсчислОбщ.
 */
using System.Windows.Controls;
using WpfFormsLib;
using WpfFormsLib.classes;
using WpfFormsLib.classes.nabivalka;
using CommonLib.util;
using WpfFormsLib.forms;
using WpfFormsRes.classes.forms.envd;

namespace QuaroNia {
    public  class NoEnvd507:NoEnvd506 {
        protected override string getVersForm() {
            return "5.07";
        }

        /// <summary>
        /// The result line is first set to "0" with setTextIfAC and is recalculated only when
        /// СумНалИсчислОбщ is filled. Value "1" subtracts summa_020 and summa_030 through
        /// setValueToLine40. Value "2" subtracts only summa_030 and floors the result at zero, for
        /// example 1000 − 1200 gives "0". Any other value leaves the line as set above.
        /// </summary>
        protected override void calcLines10_40() {
            var pr3 = findAtribValueById("ПризнакНП_r3");

            var line6 = findFirstElementById<TextBox1>("НалПУРасч_3");

            line6.setTextIfAC("0");

            var line1 = findTextBoxById(Razdel3, "СумНалИсчислОбщ");
            var line2 = findTextBoxById(Razdel3, "summa_020");
            var line3 = findTextBoxById(Razdel3, "summa_030");

            if (!line1.IsEmpty) {
                double sum1 = FormProcGeneric.getDouble(line1.Text, false);
                double sum2 = FormProcGeneric.getDouble(line2.Text, true);
                double sum3 = FormProcGeneric.getDouble(line3.Text, true);
                if (pr3 == "1") {
                    var calcVal = sum1 - (sum2 + sum3);
                    setValueToLine40(line6, sum1, calcVal);
                } else if (pr3 == "2") {
                    var calcVal =  sum1 - (sum3);
                    if (calcVal<0) {
                        line6.setCustomValue("0");
                    } else line6.setCustomValue(getIntegerStr(calcVal));
                }
            }
        }
    }
}
