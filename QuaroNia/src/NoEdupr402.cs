/*
 * Builds and reads an XML form document whose root carries ТипИнф and КолДок attributes and whose
 * Документ element holds the sender, taxpayer (СвНП), description and a list of Налог panels. On
 * save, beginInfo writes ИдОтпр, opens Документ, and then writes СвНП, ОписПерСвед and СодПерСвед
 * in that order; writeSvNpInner and beforeElementEnding decide how the taxpayer and representative
 * parts are emitted, depending on abn.isUl() and abn.isUP. On load, xmlLoadFromDoc runs the base
 * loader and then xmlloadFromDocEdupr, which fills panels from the document. afterrefnalog and
 * afterrefkorr recompute dependent fields from code fields, both after a reference pick and during
 * loading.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;
using System.Windows.Controls;
using WpfFormsLib.classes;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib;
using WpfFormsLib.forms;

namespace QuaroNia
{
    public class NoEdupr402 : NoSrchis401
    {
        protected override string getFilePrefix() { return "NO_EDUPR"; }
        protected override string getVersForm() { return "4.02"; }

        /// <summary>
        /// Runs the base handlers first, then walks every element. Each TextBox1 gets
        /// setTextBoxInit. A box also has autocomplete turned off and gets a context menu when its
        /// RefText is in engineLib.listNamesLocal or equals "kbkrefauto". If both conditions match,
        /// the same two steps simply run twice.
        /// </summary>
        public override void setHandlers(UIElement uiTarget)
        {
            base.setHandlers(uiTarget);
            processElements(uiTarget, ui =>
            {
                if (ui is TextBox1)
                {
                    TextBox1 tb1 = (ui as TextBox1);
                    setTextBoxInit(tb1);
                    if (!String.IsNullOrWhiteSpace(tb1.RefText))
                    {
                        if (engineLib.listNamesLocal.Contains(tb1.RefText))
                        {
                            tb1.CanAC = false;
                            tb1.createContextMenu();
                        }
                        if (tb1.RefText == "kbkrefauto")
                        {
                            tb1.CanAC = false;
                            tb1.createContextMenu();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// The schema location and the xsi namespace declaration are written only for a normal
        /// export. Database save/load and printing get just ТипИнф and КолДок.
        /// </summary>
        protected override void writeRootAttribsSrChis(XmlTextWriter w)
        {
            attr(w, "ТипИнф", "ЕДУПР");
            attr(w, "КолДок", "1");
            if (!IsDatabaseSaveLoad && !IsPrint)
            {
                attr(w, "xsi:noNamespaceSchemaLocation", @"NO_EDUPR_1_083_00_04_02_01.xsd");
                attr(w, "xmlns:xsi", @"http://www.w3.org/2001/XMLSchema-instance");
            }
        }

        /// <summary>
        /// After the base fills abonent data, binds the abonent's abn.OkvadList as a reference
        /// source for the ОКВЭД1 box, but only if pageFirst contains that box.
        /// </summary>
        protected override void setAbonentInfo()
        {
            base.setAbonentInfo();
            var tbOkved1 = findTextBoxByIdFree(pageFirst, "ОКВЭД1");
            if (tbOkved1 != null) addRefFromClassif(tbOkved1, abn.OkvadList, "ОКВЭДabn", "ОКВЭД1");
        }

        /// <summary>
        /// For every Налог panel inside the first СвРеоргЮЛ panel, fills НалПредДекНП from the
        /// НомерГлНК code and ПериодОтч1 from ПериодОтч. Codes not listed here leave the target
        /// field as it was.
        /// </summary>
        private void afterrefnalog()
        {
            PanelMul pm = findFirstPanelMulById("СвРеоргЮЛ");
            var panelsTaxes = findPanelMulByTagname(pm, "Налог");
            for (int i = 0; i < panelsTaxes.Length; i++)
            {
                var panSert = panelsTaxes[i].findTextBoxById("НомерГлНК");
                var panNameTax = panelsTaxes[i].findTextBoxById("НалПредДекНП");

                var panState = panelsTaxes[i].findTextBoxById("ПериодОтч");
                var panState1 = panelsTaxes[i].findTextBoxById("ПериодОтч1");
                // An empty НомерГлНК leaves the tax name untouched, so a previously derived name
                // stays.
                if (!panSert.IsEmpty)
                {
                    if (panSert.Text == "21")
                    {
                        panNameTax.setText("Налог на добавленную стоимость");
                    }
                    if (panSert.Text == "24")
                    {
                        panNameTax.setText("Единый социальный налог");
                    }
                    if (panSert.Text == "25")
                    {
                        panNameTax.Text = "Налог на прибыль организаций";
                    }
                    if (panSert.Text == "26.1")
                    {
                        panNameTax.Text = "Единый сельскохозяйственный налог";
                    }
                    if (panSert.Text == "26.2")
                    {
                        panNameTax.Text = "Упрощенная система налогообложения";
                    }
                }

                // Codes 21 to 24 map to 01 to 04, and 20, 31, 33 and 34 clear the target. For
                // example, ПериодОтч "23" sets ПериодОтч1 to "03".
                if (!panState.IsEmpty)
                {
                    if (panState.Text == "21")
                    {
                        panState1.Text = "01";
                    }
                    if (panState.Text == "20" || panState.Text == "31" || panState.Text == "33" || panState.Text == "34")
                    {
                        panState1.Text = "";
                    }
                    if (panState.Text == "22")
                    {
                        panState1.Text = "02";
                    }
                    if (panState.Text == "23")
                    {
                        panState1.Text = "03";
                    }
                    if (panState.Text == "24")
                    {
                        panState1.Text = "04";
                    }
                }
            }
        }

        /// <summary>
        /// Derives ВидДок from НомКорр in the "атрибы дока" panel: "0" gives "1", and any other
        /// non-empty value gives "3". For example, НомКорр "2" gives ВидДок "3". An empty НомКорр
        /// leaves ВидДок unchanged.
        /// </summary>
        private void afterrefkorr()
        {
            PanelMul pm = findFirstPanelMulById("атрибы дока");
            var panKor = pm.findTextBoxById("НомКорр");
            var panDok = pm.findTextBoxById("ВидДок");
            if (!panKor.IsEmpty)
            {
                if (panKor.Text == "0")
                {
                    panDok.setText("1");
                }
                else
                    panDok.setText("3");
            }
        }

        /// <summary>
        /// The ИдОтпр tags are written before Документ is opened, so they sit directly under the
        /// root. Документ is still open when this method returns, because the only end(w) here
        /// closes ОписПерСвед.
        /// </summary>
        public override void beginInfo(XmlTextWriter w)
        {
            PanelMul pm = findFirstPanelMulById("ИдОтпр");
            processTags(w, pm);
            start(w, "Документ");
            // A new GUID is generated on every call, so two saves of the same form produce
            // different ИдДок values.
            attr(w, "ИдДок", Guid.NewGuid().ToString());

            writeSvNp(w);

            String k1 = Knd;
            // ОписПерСвед takes its КНД from Knd and its other attributes from the ДатаДок1,
            // НомКорр and ОтчетГод boxes.
            start(w, "ОписПерСвед", "КНД", k1);
            writeAttrFoundedById(w, "ДатаДок1");
            writeAttrFoundedById(w, "НомКорр");
            writeAttrFoundedById(w, "ОтчетГод");
            end(w);
            writePanelByTagName(pageFirst, "СодПерСвед", w);
        }

        protected override string TAG_NPFL => "НПФЛ";

        /// <summary>
        /// After the base handling of a reference button, both derivation passes run over the whole
        /// form, not just over the box that changed.
        /// </summary>
        protected override void afterRefPressed(WpfFormsLib.classes.TextBox1 textBox1, Button btn, string valNew, string valOld, string[] sarr)
        {
            base.afterRefPressed(textBox1, btn, valNew, valOld, sarr);
            afterrefnalog();
            afterrefkorr();
        }

        public override void xmlLoadFromDoc(XmlDocument doc)
        {
            base.xmlLoadFromDoc(doc);
            xmlloadFromDocEdupr(doc);
        }

        /// <summary>
        /// afterrefkorr runs first, on the values present after the base load. The taxpayer node is
        /// taken from НПЮЛ if present, otherwise from НПФЛ. npNode can still be null when it
        /// reaches xmlSetVal. If Документ/СвНП is absent, np is null and the next call throws.
        /// </summary>
        protected virtual void xmlloadFromDocEdupr(XmlDocument doc)
        {
            afterrefkorr();
            var np = doc.DocumentElement.SelectSingleNode("Документ/СвНП");
            XmlNode npNode = np.SelectSingleNode("НПЮЛ");
            if (npNode != null)
            {
                xmlLoadSvPred(npNode);
            }
            else
            {
                npNode = np.SelectSingleNode("НПФЛ");
                if (npNode != null)
                {
                    xmlLoadSvPred(npNode);
                }
            }
            xmlSetVal(pageFirst, npNode, "ОКАТО", "ОКАТО", true);
            xmlSetVal(pageFirst, npNode, "ОКВЭД", "ОКВЭД", true);
            // The same ОКВЭД attribute fills both the ОКВЭД and ОКВЭД1 boxes.
            xmlSetVal(pageFirst, npNode, "ОКВЭД", "ОКВЭД1", true);

            var doc1 = doc.DocumentElement.SelectSingleNode("Документ");
            var opsved = doc1.SelectSingleNode("ОписПерСвед");
            xmlSetVal(pageFirst, opsved, "ДатаДок", "ДатаДок1", true);

            var nodes = doc1.SelectNodes("СодПерСвед/Налог");
            var psorg1 = findFirstPanelMulById("Налог");
            // clones is indexed in parallel with nodes: clone i receives the attributes of Налог
            // node i.
            var clones = xmlClonePanelsFromNodesList(psorg1, nodes);
            for (int i = 0; i < nodes.Count; i++)
            {
                var c1 = clones[i];
                c1.setValuesFromAtribs(nodes[i]);
                // Each pass re-derives every Налог panel, so with three nodes the whole list is
                // recomputed three times; the last pass sees all loaded values.
                afterrefnalog();
            }

            var idotp = doc.DocumentElement.SelectSingleNode("ИдОтпр");
            setValuesToPanelWithStatesByTag(pageFirst, "ИдОтпр", idotp);
            // ФИООтв is looked up only under an existing ИдОтпр.
            if (idotp != null)
            {
                var fioOtv = idotp.SelectSingleNode("ФИООтв");
                setValuesToPanelWithStatesByTag(pageFirst, "ФИООтв", fioOtv);
            }
        }

        /// <summary>
        /// For a non-legal-entity abonent, the INN is overwritten from Документ/СвНП/НПФЛ/ИННФЛ.
        /// That node must exist, or InnerText is read from null.
        /// </summary>
        public override Abonent readAbonentDataFromXml(XmlDocument doc)
        {
            var ab = getAbonent(doc);
            if (!ab.isUl())
            {
                ab.Inn = doc.DocumentElement.SelectSingleNode("Документ/СвНП/НПФЛ/ИННФЛ").InnerText;
            }
            return ab;
        }

        /// <summary>
        /// Left empty without calling base, so the inherited SrChis loading is skipped and
        /// xmlloadFromDocEdupr does the loading instead.
        /// </summary>
        protected override void xmlLoadFromDocSrChis(XmlDocument doc)
        {

        }

        /// <summary>
        /// A legal entity is written by running procTags over the whole НПЮЛ panel. Otherwise НПФЛ
        /// is assembled by hand: ОКАТО and ОКВЭД attributes, the ФИОФЛ tags, and an ИННФЛ element.
        /// СвПред from the Подписант panel is added only when abn.isUP is set.
        /// </summary>
        protected override void writeSvNpInner(XmlTextWriter w)
        {
            if (abn.isUl())
            {
                var tagPerNameNP = "НПЮЛ";
                var pNP = findFirstPanelMulById(tagPerNameNP);
                var sb1 = getStringBuilder();
                pNP.procTags(w, this, sb1);
            }
            else
            {
                var tagPerNameNP = "НПФЛ";
                // The INN comes from the инн_id box of the ИНН panel on tab1, not from the НПФЛ
                // panel.
                var pNP = findFirstPanelMulByTagname(tab1, "ИНН");
                var inn = pNP.findTextBoxById("инн_id").getText();
                var sub = findFirstPanelMulById("Подписант");
                var pofl = sub.findPanelById("СвПред");
                var pNP1 = findFirstPanelMulById(tagPerNameNP);
                var pFio = pNP1.findPanelByTagName("ФИОФЛ");
                if (abn.isUP)
                {
                    start(w, tagPerNameNP);
                    writeAttrFoundedById(w, "ОКАТО");
                    writeAttrFoundedById(w, "ОКВЭД");

                    var sb1 = getStringBuilder();
                    pFio.procTags(w, this, sb1);
                    w.WriteStartElement("ИННФЛ");
                    w.WriteString(inn);
                    w.WriteEndElement();
                    writeSvPred(w, pofl);
                    end(w);
                }
                else
                {
                    start(w, tagPerNameNP);
                    writeAttrFoundedById(w, "ОКАТО");
                    writeAttrFoundedById(w, "ОКВЭД");
                    var sb1 = getStringBuilder();
                    pFio.procTags(w, this, sb1);

                    w.WriteStartElement("ИННФЛ");
                    w.WriteString(inn);
                    w.WriteEndElement();
                    end(w);
                }

            }
        }
        

        /// <summary>
        /// Copies СвПред from the taxpayer node into the СвПред panel on tab1. The nested ФИО panel
        /// is filled when present, and НаимОргПред is moved into the НаимОргПодпис box.
        /// </summary>
        private void xmlLoadSvPred(XmlNode np)
        {
            var svPred = np.SelectSingleNode("СвПред");
            if (svPred != null)
            {
                var pSvPred = findFirstPanelMulByTagname(tab1, "СвПред");
                setValuesToPanelWithStates(pSvPred, svPred);
                var fio = svPred.SelectSingleNode("ФИО");
                if (fio != null)
                {
                    var pFio = pSvPred.findPanelByTagName("ФИО");
                    setValuesToPanelWithStates(pFio, fio);
                    setValuesToPanelWithStates(pSvPred, svPred);
                }
                var nameOrg = svPred.SelectSingleNode("НаимОргПред");
                if (nameOrg != null)
                {
                    pSvPred.setValueToTextBoxById("НаимОргПодпис", nameOrg.InnerText);
                }
            }
        }

        /// <summary>
        /// Left empty, so check() adds nothing beyond the base checks.
        /// </summary>
        protected override void checkDay(List<ErrorItem> a)
        {

        }
        /// <summary>
        /// Before a НПЮЛ or НПФЛ panel closes, appends the signer data taken from Подписант/СвПред.
        /// A legal entity gets СвПред when isUP is set, otherwise a СведРукОрг element with the ФИО
        /// children. A natural person gets СвПред only when isUP is set. All other panels defer to
        /// base.
        /// </summary>
        protected override void beforeElementEnding(XmlTextWriter w, ITagablePanel pm)
        {
            if (pm.TagName == "НПЮЛ" || pm.TagName == "НПФЛ") {
                var psoApodpis = findFirstPanelMulById("Подписант");
                var pSvPred = psoApodpis.findPanelById("СвПред");
                if (abn.isUl())
                {
                    if (abn.isUP)
                    {
                        writeSvPred(w, pSvPred);                        
                    }
                    else
                    {
                        var pFio = pSvPred.findPanelById("ФИО");
                        start(w, "СведРукОрг");
                        processTags(w, pFio.Child);
                        end(w);
                    }
                }
                else {
                    if (abn.isUP)
                    {
                        writeSvPred(w, pSvPred);
                    }
                }
            }
            else
                base.beforeElementEnding(w, pm);
        }
        /// <summary>
        /// Temporarily renames the ФИО panel's tag to ФИОПред so that procTags emits that element
        /// name, then restores the old name so later writes and lookups by "ФИО" still match.
        /// Output is logged into sbResLog.
        /// </summary>
        void writeSvPred(XmlTextWriter w, PanelMul pSvPred)
        {
            var pFio = pSvPred.findPanelByTagName("ФИО");
            var aa = pFio.TagName;
            pFio.TagName = "ФИОПред";
            pSvPred.procTags(w, this, sbResLog, "");
            pFio.TagName = aa;
        }
        /// <summary>
        /// Base checks run first, then checkDay appends to the same list.
        /// </summary>
        public override List<ErrorItem> check()
        {
            var a = base.check();
            checkDay(a);
            return a;
        }
        /// <summary>
        /// The patronymic is always returned empty for this form.
        /// </summary>
        protected override string getOtchestvo() {
            return "";
        }
  }
}
