/*
 * Version 5.04 of the NoTrand503 form. Each PanelMul block writes its own tags, and nothing is
 * written for НалПУ at the writeNalPu step. calc1 runs the base calculation and then calc_razdel1.
 * For each OKTMO block of razdel1, calc_razdel1 puts the sum of СумИсчислУпл from the oktmoChild
 * pages with the same OKTMO into НалИсчисл. It then subtracts the three advance fields and places
 * the difference into nalpualter1_НалПУ or nalpualter2_НалПУ by its sign. calc_razdel2 does
 * nothing here.
 */
using QuaroNia;
using CommonLib.util;
using CommonWpfLib.utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using WpfFormsLib;
using WpfFormsLib.classes;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.forms;

namespace QuaroNia
{
    public class NoTrand504 : NoTrand503
    {
        protected override String getVersForm()
        {
            return "5.04";
        }

        /// <summary>
        /// PanelMul blocks write their own tags through procTags, with this form and sbResLog;
        /// every other element is written by NoTrand503.
        /// </summary>
        public override void processTags(XmlTextWriter w, UIElement ui)
        {
            PanelMul pm = ui as PanelMul;
            if (pm == null)
            {
                base.processTags(w, ui);
                return;
            }
            pm.procTags(w, this, sbResLog);
        }

        protected override bool IsFormHasAlterNalPuAtribs()
        {
            return true;
        }

        public override String ID_TB_NAL_PU1 { get { return "nalpualter1_НалПУ"; } }
        public override String ID_TB_NAL_PU2 { get { return "nalpualter2_НалПУ"; } }

        /// <summary>
        /// Returns the box's text unchanged.
        /// </summary>
        protected override string minusNalPu(TextBox1 tb)
        {
            return tb.getText();
        }

        /// <summary>
        /// Left empty, so this step writes nothing for НалПУ.
        /// </summary>
        protected override void writeNalPu(XmlTextWriter w, UIElement ui)
        {

        }

        protected override void calc_razdel1()
        {
            PanelMul razdel1 = findFirstPanelMulById("razdel1");
            PanelMul[] pmOktmoMuls = findPanelMulById(razdel1, "parentOktmoMul");
            PanelMul[] pmOktmoChilds = findPanelMulById("oktmoChild");

            // Each OKTMO block of section 1 is handled on its own, and tbx collects only that
            // block's matching child boxes.
            for (Int32 i = 0; i < pmOktmoMuls.Length; i++)
            {
                List<TextBox1> tbx = new List<TextBox1>();
                TextBox1 tb1 = findTextBoxById(pmOktmoMuls[i], "tbOktmo1");
                TextBox1 tbNalIscisl = findTextBoxById(pmOktmoMuls[i], "НалИсчисл");
                TextBox1 tbNalDoplas = pmOktmoMuls[i].findTextBoxById("nalpualter1_НалПУ");
                TextBox1 tbNalDoplas2 = pmOktmoMuls[i].findTextBoxById("nalpualter2_НалПУ");
                TextBox1 tbAv1 = pmOktmoMuls[i].findTextBoxById("АвПУКв1");
                TextBox1 tbAv2 = pmOktmoMuls[i].findTextBoxById("АвПУКв2");
                TextBox1 tbAv3 = pmOktmoMuls[i].findTextBoxById("АвПУКв3");


                processRazdels(p =>
                {
                    // A child page counts when its lblOktmo text equals the block's tbOktmo1 text.
                    if (p.Id != null && p.Id == "oktmoChild")
                    {
                        TextBox1 tbLocalOktmo = findTextBoxById(p, "lblOktmo");
                        if (tb1.Text == tbLocalOktmo.Text)
                        {
                            TextBox1 tbSruIsplUpl = findTextBoxById(p, "СумИсчислУпл");
                            tbx.Add(tbSruIsplUpl);
                        }
                    }

                });

                IElement[] arrOktmoChild = tbx.ToArray();
                Double sumOktmoChilds = sumElemsInArray(arrOktmoChild);

                setCustomValuesToForm(pmOktmoMuls[i], "НалИсчисл", getStringFromDouble(sumOktmoChilds));
                IElement[] amountPuCounts = new[] { tbAv1, tbAv2, tbAv3 };
                Double dNalIscisl = getDouble(tbNalIscisl.Text);
                Double sumPuCounts = sumElemsInArray(amountPuCounts);
                // Example: НалИсчисл 1000 with advances 300, 200 and 100 gives 400, which goes to
                // nalpualter1_НалПУ; advances summing to 1200 give -200, which goes to
                // nalpualter2_НалПУ.
                Double diffNalIsciselMinusPu = dNalIscisl - sumPuCounts;

                // The split runs only when the advance sum formats to a non-blank string.
                if (!String.IsNullOrWhiteSpace(getStringFromDouble(sumPuCounts)))
                {
                    if (diffNalIsciselMinusPu >= 0)
                    {
                        setCustomValuesToForm(pmOktmoMuls[i], "nalpualter1_НалПУ", getStringFromDouble(diffNalIsciselMinusPu));
                        // When tbNalDoplas.AC is true, the opposite box is cleared.
                        if (tbNalDoplas.AC)
                        {
                            tbNalDoplas2.Text = "";
                        }
                    }
                    else
                    {
                        setCustomValuesToForm(pmOktmoMuls[i], "nalpualter2_НалПУ", getStringFromDouble(diffNalIsciselMinusPu));
                        // When tbNalDoplas2.AC is true, the first box is cleared and the second
                        // shows the amount without its minus sign, 200 in the example.
                        if (tbNalDoplas2.AC)
                        {
                            tbNalDoplas.Text = "";
                            tbNalDoplas2.Text = getStringFromDouble(diffNalIsciselMinusPu).TrimStart('-');
                        }

                    }
                }
            }

        }
        protected override void calc_razdel2()
        {

        }

        /// <summary>
        /// Order matters: the base calculation runs first, then section 1, then section 2, which is
        /// empty here.
        /// </summary>
        protected override void calc1()
        {
            base.calc1();

            calc_razdel1();
            calc_razdel2();
        }


    }
}
