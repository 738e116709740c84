using CommonLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using WpfFormsLib;
using WpfFormsLib.classes;
using WpfFormsLib.forms;

namespace QuaroNia
{
    public class NoEnvd509 : NoEnvd507
    {
        /// <summary>
        /// The override is empty, so the base class writes nothing for this node.
        /// </summary>
        override protected void writeSumNalPu506(XmlTextWriter w)
        {
            //#940 не выгружается в новой версии, пропуск
        }
        protected override PanelMul getPanelLast()
        {
            // Count - 2 skips the final tab; with five tabs, index 3 is returned.
            int lastIndex = tab1.Items.Count - 2;
            PanelMul pm = getMainElementOfTabItemByIndexAsPanelMul(lastIndex);
            return pm;
        }
        protected override void xmlLoadFromDocEnvd506(XmlDocument doc)
        {
            XmlNodeList nl1 = doc.DocumentElement.SelectNodes("Документ/ЕНВД/СумНалПУВД/СумПУВД");
            // These nodes are nested inside the nl1 nodes, so their order follows the document
            // across all СумПУВД parents.
            XmlNodeList nl2 = doc.DocumentElement.SelectNodes("Документ/ЕНВД/СумНалПУВД/СумПУВД/РасчНалВД");
            XmlNode n3 = doc.DocumentElement.SelectSingleNode("Документ/ЕНВД/СумНалПУ");
            XmlNode n_4 = doc.DocumentElement.SelectSingleNode("Документ/ЕНВД/СумККТУм");

            PanelMul pRazd1 = getMainElementOfTabItemByIndexAsPanelMul(1);
            PanelMul pRazd2 = getMainElementOfTabItemByIndexAsPanelMul(2);
            PanelMul pRazd3 = getMainElementOfTabItemByIndexAsPanelMul(3);
            PanelMul pRazd4 = getMainElementOfTabItemByIndexAsPanelMul(4);

            PanelMul p1 = pRazd1.findPanelById("parentOktmoMul");

            // One panel is cloned from the p1 template per node, and list index i pairs with node
            // i.
            List<PanelMul> liRazd1 = xmlClonePanelsFromNodesList(p1, nl1);
            for (int i = 0; i < nl1.Count; i++)
            {
                XmlNode nRazd1 = nl1[i];
                PanelMul pRazd1Item = liRazd1[i];

                pRazd1Item.setValsWithStates(nRazd1, this.setValueAndStateToAtrib);

                TextBox1 tOktmo = pRazd1Item.findTextBoxByTagName("ОКТМО");//#642


                XmlAttribute aOktmo = nRazd1.Attributes["ОКТМО"];
                XmlAttribute aOkato = nRazd1.Attributes["ОКАТО"];
                // When a node carries only ОКАТО, the OKTMO box is parsed from that attribute.
                if (aOktmo == null && aOkato != null)
                {
                    tOktmo.parseNode(nRazd1, "ОКАТО");
                }
            }

            //3 раздел
            TabItem t = tab1.Items[2] as TabItem;
            // With no РасчНалВД nodes, no section-two tabs are cloned and no panels are linked.
            if (nl2.Count > 0)
            {
                //вставляем вкладок в первом разделе и во втором
                getClonedTabs(t, nl2);

                List<PanelMul> panelsRazd2 = new List<PanelMul>();
                processRazdels(p =>
                {
                    // Every panel with the template's Id is collected and marked clonable; the
                    // list order sets the pairing with nl2.
                    if (p.Id != null && p.Id == pRazd2.Id)
                    {
                        p.IsClonable = true;
                        panelsRazd2.Add(p);
                    }
                });

                // Values are filled only when the panel count equals the node count; otherwise the
                // cloned panels stay empty.
                if (panelsRazd2.Count == nl2.Count)
                {
                    for (int i = 0; i < panelsRazd2.Count; i++)
                    {
                        fillRazdel2(panelsRazd2[i], nl2[i]);
                    }
                }

                //side effect - rename refs

                PanelMul[] pOktmoMuls_1 = findPanelMulById(pRazd1, "parentOktmoMul");
                foreach (PanelMul p_r1 in pOktmoMuls_1)
                {
                    // Each section-one panel gets a fresh GUID, assigned only when tbOktmo1 is
                    // filled. Every section-two panel with the same OKTMO takes it as Ref, and a
                    // later section-one panel with the same code overwrites that Ref.
                    string nRef = Guid.NewGuid().ToString();
                    string valOktmo1 = p_r1.findTextBoxValueTrimmed("tbOktmo1");
                    if (!string.IsNullOrWhiteSpace(valOktmo1))
                    {
                        p_r1.NameRef = nRef;

                        //цикл по всем октмо второго раела
                        int counter = 1;
                        foreach (PanelMul pr2 in panelsRazd2)
                        {
                            string valOktmoR2 = pr2.findTextBoxValueTrimmed("lblOktmo");
                            if (!string.IsNullOrWhiteSpace(valOktmoR2))
                            {
                                if (valOktmoR2 == valOktmo1)
                                {
                                    pr2.Ref = nRef;
                                    string cs = getCounteredInBrackets(counter);
                                    updateHeaderWithOktmo(pr2, valOktmo1, cs);
                                }
                            }

                            // The counter advances for every section-two panel, matching or not,
                            // so the third panel is headed with 3.
                            counter++;
                        }
                    }
                }
            }

            //4 раздел

            if (n3 != null)
            {
                // Section three is filled only when СумНалПУ is present.
                pRazd3.setValsWithStates(n3, this.setValueAndStateToAtrib);
            }

            xmlRazdel4(n_4, pRazd4);
        } //end func
        /// <summary>
        /// Returns without change when СумККТУм is absent; otherwise it clones one СумККТУмМод
        /// panel per node and fills each. The section is switched on unless the load comes from the
        /// database.
        /// </summary>
        void xmlRazdel4(XmlNode n2, PanelMul p2)
        {
            if (n2 == null) return;

            XmlNodeList nl = n2.SelectNodes("СумККТУмМод");
            PanelMul pClon = p2.findPanelByTagName("СумККТУмМод");
            List<PanelMul> liRazd = xmlClonePanelsFromNodesList(pClon, nl);
            for (int i = 0; i < nl.Count; i++)
            {
                setValuesToPanelWithStatesFull(liRazd[i], nl[i]);
            }

            //#953
            if (!IsDatabaseSaveLoad)
            {
                p2.Excluded = false;
            }
        }
        /// <summary>
        /// Takes the OKTMO from the parent СумПУВД node, falling back to ОКАТО, and sets lblOktmo
        /// only when a value is found. It then fills КодВД and the two address subpanels when their
        /// nodes exist.
        /// </summary>
        void fillRazdel2(PanelMul p, XmlNode n)
        {
            //октмо из родителя - из души в душу туда-сюда
            XmlNode nParent = n.ParentNode;
            string vOktmo = XmlUtils.ReadAttr(nParent, "ОКТМО");
            if (string.IsNullOrWhiteSpace(vOktmo)) vOktmo = XmlUtils.ReadAttr(nParent, "ОКАТО");
            if (!string.IsNullOrWhiteSpace(vOktmo)) p.setValueToTextBoxById("lblOktmo", vOktmo);

            p.setValueToTextBoxByTagNameFromAtr("КодВД", n);
            XmlNode nAdr = n.SelectSingleNode("АдрПредДеят");
            if (nAdr != null)
            {
                PanelMul p2 = p.findPanelByTagName("АдрПредДеят");
                p2.setValsWithStates(nAdr, this.setValueAndStateToAtrib);
            }

            XmlNode nRaschAdr = n.SelectSingleNode("РасчНалВДАдр");
            if (nRaschAdr != null)
            {
                PanelMul p2 = p.findPanelByTagName("РасчНалВДАдр");
                p2.setValsWithStates(nRaschAdr, this.setValueAndStateToAtrib);
            }

            p.Excluded = false; //может быть, что тут excluded q но при этом там что-то заполнено #639
        }
        override protected void calcLines10_40()
        {
            string priz = findAtribValueById("ПризнакНП_r3");

            TextBox1 t040 = findFirstElementById<TextBox1>("НалПУРасч_3");
            t040.setTextIfAC("0");//на месяц по идее не отклю
            TextBox1 t010 = findTextBoxById(Razdel3, "СумНалИсчислОбщ");
            TextBox1 t020 = findTextBoxById(Razdel3, "summa_020");
            TextBox1 t030 = findTextBoxById(Razdel3, "summa_030");
            TextBox1 t040p = findTextBoxById(Razdel3, "summa_040");

            if (!t010.IsEmpty)
            {
                double d010 = WpfFormsLib.forms.FormProcGeneric.getDouble(t010.Text, false);
                double d020 = WpfFormsLib.forms.FormProcGeneric.getDouble(t020.Text);
                double d030 = WpfFormsLib.forms.FormProcGeneric.getDouble(t030.Text);
                double d040part = WpfFormsLib.forms.FormProcGeneric.getDouble(t040p.Text);

                //для тенденции 2, 4 квартал изменить свойство поля НалПУРасч_3
                //признак периода должен быть "2" - полный налог и признак применения уменьшения суммы ЕНВД должен быть "2"

                if (priz == "1")
                {
                    //если включен уменьшения суммы исчисленного ЕНВД на сумму страховых взносов, то налоговый вычет не должен быть больше 50%
                    double d = 0;
                    // With indicator "1" the deduction is capped at half of 010. For 010=1000,
                    // 020=600, 030=0 and 040part=100, the remainder of 400 is below 500, giving
                    // 500-100=400; with 020=200, it gives 1000-200-0-100=700.
                    if ((d010 - d020 - d030) >= d010 / 2.0)
                    {
                        d = d010 - d020 - d030 - d040part;
                    }
                    else
                    {
                        d = Math.Round(d010 / 2.0, 0, MidpointRounding.AwayFromZero) - d040part;
                    }

                    t040.setCustomValue(getIntegerStr(d));
                }
                else if (priz == "2")
                {
                    // With indicator "2", 020 is ignored and a negative result is written as "0";
                    // 1000-1200-0 is -200, which becomes "0".
                    double dd = d010 - d030 - d040part;
                    if (dd < 0) t040.setCustomValue("0");
                    else t040.setCustomValue(getIntegerStr(dd));
                }
            }
        }
    }
}
