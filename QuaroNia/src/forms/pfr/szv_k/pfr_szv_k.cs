/*
 * Drives one pension-fund report form: it checks period dates and organization names, loads
 * imported XML into cloned tabs, and writes the export file. On export, beginInfo writes the file
 * name and header, opens ПачкаВходящихДокументов and inserts a filled inventory template. Panels
 * then write themselves through processTags and the element hooks, and endInfo closes the package
 * before the base closing runs. setAbonentInfo fills sequence numbers and counts, and
 * beforeUploadActions renumbers work-period rows. A check box tagged "date", added by setHandlers,
 * switches the birth date between a plain value and a day/month/year form, both on export and on
 * import.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using CommonWpfLib.utils;
using Microsoft.Win32;
using WpfFormsLib;
using WpfFormsLib.classes;
using WpfFormsLib.classes.fake.boxes;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.classes.nabivalka.dirs;
using WpfFormsLib.forms;
using WpfFormsRes.forms.pfr.szv;
using System.IO.Compression;
using System.Linq;
using CommonWpfLib.forms;

namespace QuaroNia.forms.pfr.szv_k
{
    public class pfr_szv_k : FormProcGeneric
    {
        /// <summary>
        /// Filled by loadStruct and read by checkImportingFormat.
        /// </summary>
        protected StructXml struct_pfr;
        private string guid;
        /// <summary>
        /// Inventory template whose empty elements beginInfo fills by exact text replacement. Any
        /// change to the spelling or spacing of those placeholders makes the Replace calls match
        /// nothing, and the empty tags are then written as they are.
        /// </summary>
        string s = @"
     <ВХОДЯЩАЯ_ОПИСЬ>
      <НомерВпачке>1</НомерВпачке>
      <ТипВходящейОписи>ОПИСЬ ПАЧКИ</ТипВходящейОписи>
      <СоставительПачки>
        <НалоговыйНомер>
          <ИНН></ИНН><КПП></КПП>
        </НалоговыйНомер>
        <НаименованиеОрганизации></НаименованиеОрганизации>
        <НаименованиеКраткое></НаименованиеКраткое>
        <РегистрационныйНомер>000-000-000000</РегистрационныйНомер>
      </СоставительПачки>
      <НомерПачки>
        <Основной></Основной>
      </НомерПачки>
      <СоставДокументов>
        <Количество>1</Количество>
        <НаличиеДокументов>
          <ТипДокумента>КОНВЕРТАЦИЯ</ТипДокумента>
          <Количество></Количество>
        </НаличиеДокументов>
      </СоставДокументов>
      <ДатаСоставления></ДатаСоставления>
    </ВХОДЯЩАЯ_ОПИСЬ>";

        public pfr_szv_k()
        {
            guid = Guid.NewGuid().ToString();
        }


        /// <summary>
        /// After base clearing, a RefButton also clears the first СтраховойНомер and ДатаРождения
        /// fields on the tab that contains the button.
        /// </summary>
        public override void clearMultyFields(Button b, PanelNabivalka nabi, TextBox1 t)
        {
            base.clearMultyFields(b, nabi, t);
            if (b is RefButton)
            {
                FormProcGeneric proc = nabi.getProc();
                var tab = CommonHelper.getAncestor(typeof(TabItem), b) as TabItem;
                var parr1 = proc.findPanelMulByTagname1(tab, "СтраховойНомер");
                var parr2 = proc.findPanelMulByTagname1(tab, "ДатаРождения");
                clearOneAtrib(parr1);
                clearOneAtrib(parr2);
            }
        }

        /// <summary>
        /// Does nothing for an empty array or for a panel without attributes; otherwise only the
        /// first attribute of the first panel is emptied.
        /// </summary>
        void clearOneAtrib(PanelMul[] parr2)
        {
            if (parr2.Length > 0)
            {
                var listAtrs = parr2[0].getAllAtribs1();
                if (listAtrs.Count > 0)
                    listAtrs[0].setText("");
            }
        }

        public override bool NeedAbnInfoInXml
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Uses s both as the section tag inside tab1 and as the XPath evaluated with nsm against
        /// the document root.
        /// </summary>
        void loadRazdel(XmlDocument doc, XmlNamespaceManager nsm, string s)
        {
            var p = getRazdelByTagName(tab1, s);
            XmlNode node = doc.DocumentElement.SelectSingleNode(s, nsm);
            p.loadPfr(node, this, nsm, clonePanelPure);
        }

        /// <summary>
        /// Each date is checked against the cutoff first; then the start date is checked against
        /// the end date.
        /// </summary>
        private void checkDates(List<ErrorItem> a, PanelMul p)
        {
            checkDay(a, p, "ДатаНачалаПериода");
            checkDay(a, p, "ДатаКонцаПериода");
            checkneravnoDay(a, p, "ДатаНачалаПериода", "ДатаКонцаПериода");
        }

        /// <summary>
        /// The "krim" value is the one that getDataForChildWindow puts into the map. "1" selects
        /// the later cutoff, and any other value selects the earlier one. An error is added when
        /// the chosen date is on or after the cutoff. An unset date compares as false and so raises
        /// no error.
        /// </summary>
        protected virtual void checkDay(List<ErrorItem> a, PanelMul p, string tag)
        {
            string krim = (string)mapForChildWin["krim"];
            var day1 = p.findAtribByTagName(tag) as DatePicker1;
            DateTime d;
            string s01;
            if (krim == "1")
            {
                d = new DateTime(2015, 01, 01);
                s01 = "31.12.2014";
            }
            else
            {
                d = new DateTime(2002, 01, 01);
                s01 = "31.12.2001";
            }
            if (day1.SelectedDate >= d)
            {
                addError(a, day1, "Должно быть датой, не превышающей дату " + s01);
            }
        }

        /// <summary>
        /// Only runs when both dates are set, and equal dates pass; the error is attached to the
        /// start picker.
        /// </summary>
        protected virtual void checkneravnoDay(List<ErrorItem> a, PanelMul p, string tag, string tag2)
        {
            var day1 = p.findAtribByTagName(tag) as DatePicker1;
            var day2 = p.findAtribByTagName(tag2) as DatePicker1;
            if ((day1.SelectedDate != null) && (day2.SelectedDate != null))
            {

                if (day1.SelectedDate > day2.SelectedDate)
                {
                    addError(a, day1, "Дата начала деятельности не должна превышать дату окончания");
                }
            }


        }

        /// <summary>
        /// Returns a map with a single "krim" entry: the text of the Krim attribute on the tab that
        /// holds fe.
        /// </summary>
        public override Dictionary<string, object> getDataForChildWindow(FrameworkElement fe)
        {
            TabItem ti = FormProcGeneric.getTabItemByElement(fe);
            var textBox1 = findAtribById(ti, "Krim", true);
            Dictionary<string, object> ret = new Dictionary<string, object>();
            ret.Add("krim", textBox1.getText());
            return ret;
        }

        /// <summary>
        /// Appends to the base errors: the date checks on the ПериодРаботы section of tab1, then
        /// checks for each "p1" section.
        /// </summary>
        public override List<ErrorItem> check()
        {
            List<ErrorItem> a = base.check();

            PanelMul p1 = getRazdelByTagName(tab1, "ПериодРаботы");
            if (p1 != null)
            {
                checkDates(a, p1);
            }
            // второй раздел
            PanelMul[] p2arr = getRazdelsById("p1");
            foreach (PanelMul pm in p2arr)
            {
                if (pm == null)
                    continue;
                // For a legal entity the name checks run once per "p1" section, so the same name
                // error can appear several times. Any Latin letter in the short name counts as an
                // error.
                if (abn.isUl())
                {
                    if (abn.NaimOrgShort != null && Regex.IsMatch(abn.NaimOrgShort, "[a-zA-Z]"))
                    {
                        addError(a, pm, "Краткое наименование организации должно содержать только кириллические символы");
                    }
                    if (abn.NaimOrgShort != null && abn.NaimOrgShort.Length > 50)
                    {
                        addError(a, pm, "Краткое наименование организации не должно превышать 50 символов! Измените краткое наименование в настройках абонента");
                    }
                    if (abn.NaimOrg != null && abn.NaimOrg.Length > 100)
                    {
                        addError(a, pm, "Наименование организации не должно превышать 100 символов! Измените наименование организации в настройках абонента");
                    }
                }

                // Only ПериодРаботы panels that are PanelMulSzvBase are validated, each through
                // its own window check.
                var cats2 = pm.findPanelsByTagName("ПериодРаботы");
                foreach (var cat in cats2)
                {
                    var cat0 = cat as PanelMulSzvBase;
                    if (cat0 != null)
                    {
                        cat0.checkViaWindow(a, this);
                    }
                }


            }

            return a;
        }

        /// <summary>
        /// Links the registration number and territory code controls to the abonent's values, each
        /// with the level 1.
        /// </summary>
        protected override List<LinkSetting> getRequiredRequisites()
        {
            List<LinkSetting> l = new List<LinkSetting>();
            var refPan1 = generic_pfr.getPfrRegnomText();
            var refPan2 = generic_pfr.getPfrKodUchastka();
            l.Add(new LinkSetting(refPan1, abn.PfrRegNom, 1));
            l.Add(new LinkSetting(refPan2, abn.PfrCodeTO, 1));
            return l;
        }

        /// <summary>
        /// After base loading, the default namespace declaration is removed from the text so that
        /// the unprefixed XPath below can match. Only the exact double-quoted form of that
        /// declaration is removed.
        /// </summary>
        public override void xmlLoadFromDoc(XmlDocument doc)
        {
            base.xmlLoadFromDoc(doc);
            reloadRefsOfPanels();
            // раскинуть ВВ
            string s2 = doc.OuterXml;
            string s3 = s2.Replace("xmlns=\"http://schema.pfr.ru\"", "");

            XmlDocument doc2 = new XmlDocument();
            doc2.LoadXml(s3);
            // сделано не с помощью loadRazdel ,т.к. там идет существенная зависимость по работе с NSW и заточено все под определенные 3 раздела и значения по умолчанию для них

            
                XmlNode vv = doc2.DocumentElement.SelectSingleNode("ПачкаВходящихДокументов");
                // At most the first 200 КОНВЕРТАЦИЯ nodes are loaded; with none, the method
                // returns after the base load.
                XmlNodeList nlist = vv.SelectNodes("КОНВЕРТАЦИЯ[position()<=200]");
                int count = nlist.Count;
                if (count == 0) return;
                // The cloned tabs are indexed in step with nlist, so the list must hold at least
                // count tabs.
                List<TabItem> list = getClonedTabs(tab1.Items[0] as TabItem, nlist);
                for (int j = 0; j < count; j++)
                {
                    XmlNode n2 = nlist[j];
                    XmlNode stas = nlist[j].SelectSingleNode("СтажДоРегистрации");
                    PanelMul p2 = getMainElementOfTabItemAsPanel(list[j]);
                    p2.loadPfr(n2, this, null, clonePanelPure);
                // When the source has no СтажДоРегистрации, the matching panel is marked Excluded
                // instead of being left empty.
                if (stas == null)
                {
                    PanelMul sta = p2.findPanelByTagName("СтажДоРегистрации");
                    sta.Excluded = true;
                }
            }
         
           
           

      }
       

        /// <summary>
        /// Strips the namespace the same way as xmlLoadFromDoc. rootName becomes the name of the
        /// last child of ПачкаВходящихДокументов, or null when the package or its child is missing.
        /// </summary>
        void loadStruct(XmlDocument doc)
        {
            // раскинуть ВВ
            string s2 = doc.OuterXml;
            string s3 = s2.Replace("xmlns=\"http://schema.pfr.ru\"", "");

            XmlDocument doc2 = new XmlDocument();
            doc2.LoadXml(s3);

            struct_pfr = new StructXml();
            XmlNode vv = doc2.DocumentElement.SelectSingleNode("ПачкаВходящихДокументов");
            struct_pfr.rootName = vv?.LastChild?.Name;
        }

        /// <summary>
        /// Reports one mismatch item unless that last child is КОНВЕРТАЦИЯ; a null rootName also
        /// counts as a mismatch.
        /// </summary>
        public override List<ImportCheckItem> checkImportingFormat(XmlDocument doc)
        {
            loadStruct(doc);
            List<ImportCheckItem> ret = new List<ImportCheckItem>();

            if (struct_pfr.rootName != "КОНВЕРТАЦИЯ")
            {
                ret.Add(new ImportCheckItem("корневой тег", "КОНВЕРТАЦИЯ"));
            }


            return ret;
        }


        protected struct StructXml
        {
            public string rootName { get; set; }
        }

        public override DirGeneric getDirection()
        {
            return new DirPfr();
        }

        /// <summary>
        /// A PanelMul writes its own tags and logs to sbResLog; any other element goes to the base
        /// writer.
        /// </summary>
        public override void processTags(XmlTextWriter w, UIElement ui)
        {
            PanelMul p = ui as PanelMul;
            if (p == null)
                base.processTags(w, ui);
            else
            {
                p.procTags(w, this, sbResLog, "");
            }
        }

        public override string getSaxonFilename()
        {
            return "szv-k_2017.xsl";
        }


        public override string getRootTagName()
        {
            return "ФайлПФР";
        }

        /// <summary>
        /// Declares the default namespace on the root; it is the same declaration xmlLoadFromDoc
        /// and loadStruct strip on import.
        /// </summary>
        public override void writeRootAttribs(XmlTextWriter w)
        {
            attr(w, "xmlns", "http://schema.pfr.ru");
        }

        /// <summary>
        /// The sequence number is FormInfo.Corr + 1, padded to five digits; for example, a Corr of
        /// 4 gives DCK-00005. The current year and the abonent's registration number fill the other
        /// variable parts, and the trailing fields are fixed zeros.
        /// </summary>
        public override string getFilename()
        {
            var i = FormInfo.Corr + 1;
            /*
               Файл загрузки 
               PFR-700-Y-<ДатаПередачи:4ц>-ORG-<НомерПФРСтрахователя:10ц>-DCK-<ПорНомерВходПотока:5ц>-DPT-<ПорНомерПакетаПФР:6ц>-DCK-<ПорНомерКонвертации:5ц>.XML 
             */
            var s = string.Format("PFR-700-Y-{0}-ORG-{1}-DCK-{2}-DPT-000000-DCK-00000.XML", DateTime.Now.ToString("yyyy"), abn.PfrRegNom, (i).ToString("00000"));
            return s;
        }

        public override string getFilterForImportFile(Abonent abn1)
        {
            // The four ? characters match any four-character year in the prefix that getFilename
            // writes.
            var s2 = "PFR-700-Y-????-";
            return "Файлы ПФР|" + s2 + "*.xml";
        }

        /// <summary>
        /// Cached by loadReferences; setAbonentInfo searches it for the "date" attribute.
        /// </summary>
        PanelMul panelFirst;
        protected override void loadReferences()
        {
            base.loadReferences();


            panelFirst = this.pageFirst as PanelMul;
        }

        /// <summary>
        /// WriteString escapes the value itself, so callers pass unescaped text.
        /// </summary>
        void writeElement(XmlTextWriter w, string s, string v)
        {
            w.WriteStartElement(s);
            w.WriteString(v);
            w.WriteEndElement();
        }

        /// <summary>
        /// Needed because the names go out through WriteRaw, which does not escape. &amp; is
        /// replaced first so that the entities added afterwards are not escaped twice; for example,
        /// "A&amp;B&lt;C" becomes "A&amp;amp;B&amp;lt;C".
        /// </summary>
        string escapeXml(string s)
        {
            if (s.Contains("&"))
                s = s.Replace("&", "&amp;");
            if (s.Contains("<"))
                s = s.Replace("<", "&lt;");
            if (s.Contains(">"))
                s = s.Replace(">", "&gt;");
            return s;
        }

        /// <summary>
        /// Writes ИмяФайла and ЗаголовокФайла in full, then opens ПачкаВходящихДокументов and
        /// leaves it open for the form body. endInfo closes it.
        /// </summary>
        public override void beginInfo(XmlTextWriter w)
        {
            base.beginInfo(w);

            // xmlns = "http://schema.pfr.ru"
            writeElement(w, "ИмяФайла", getFilename());
            w.WriteStartElement("ЗаголовокФайла");
            writeElement(w, "ВерсияФормата", "07.00");
            writeElement(w, "ТипФайла", "ВНЕШНИЙ");
            w.WriteStartElement("ПрограммаПодготовкиДанных");
            writeElement(w, "НазваниеПрограммы", engineLib.getProgName());
            if (engineLib.VerProg != "")
            {
                writeElement(w, "Версия", engineLib.VerProg.Substring(3));
             }
            else
            {
                writeElement(w, "Версия", "1.0.0.0");
            }
            w.WriteEndElement();
            writeElement(w, "ИсточникДанных", "СТРАХОВАТЕЛЬ");
            w.WriteEndElement();
            // The same Corr + 1 used in getFilename, so Основной matches the file's DCK number.
            int i = FormInfo.Corr + 1;
            // The two branches differ only in КПП: a legal entity gets its КПП on a new line,
            // while for anyone else the empty КПП element is removed.
            if (abn.isUl())
            {
                start(w, "ПачкаВходящихДокументов", new string[] { "Окружение", "В составе файла", "Стадия", "До обработки" });
               
                // НаименованиеОрганизации НаименованиеКраткое РегистрационныйНомер

                string s1 = s.Replace("<ИНН></ИНН>", "<ИНН>" + abn.Inn + "</ИНН>");
                string s2 = s1.Replace("<КПП></КПП>", "\r\n<КПП>" + abn.getKppIfUl() + "</КПП>");
                string s3 = s2.Replace("<РегистрационныйНомер>000-000-000000</РегистрационныйНомер>", "<РегистрационныйНомер>" + abn.PfrRegNom + "</РегистрационныйНомер>");
                string s4 = s3.Replace("<Основной></Основной>", "<Основной>" + (i).ToString("00000") + "</Основной>");
                // Only the empty Количество element matches this text, so the fixed "1" earlier in
                // the template stays; the filled value is the number of tabs.
                string s5 = s4.Replace("<Количество></Количество>", "<Количество>" + tab1.Items.Count.ToString() + "</Количество>");
                string s666 = s5.Replace("<ДатаСоставления></ДатаСоставления>", "<ДатаСоставления>" + DateTime.Now.ToString("dd.MM.yyyy") + "</ДатаСоставления>");
                string s6 = s666.Replace("<НаименованиеОрганизации></НаименованиеОрганизации>", "<НаименованиеОрганизации>" + escapeXml(getName())+ "</НаименованиеОрганизации>");
                string s7 = s6.Replace("<НаименованиеКраткое></НаименованиеКраткое>", "<НаименованиеКраткое>" + escapeXml(getShortName()) + "</НаименованиеКраткое>");
                // Raw output bypasses the writer's escaping, which is why the two names went
                // through escapeXml.
                w.WriteRaw(s7 + "\r\n");
            }
            else
            {
                start(w, "ПачкаВходящихДокументов", new string[] { "Окружение", "В составе файла", "Стадия", "До обработки" });
                
                string s1 = s.Replace("<ИНН></ИНН>", "<ИНН>" + abn.Inn + "</ИНН>");
                string s2 = s1.Replace("<КПП></КПП>", "");
                string s3 = s2.Replace("<РегистрационныйНомер>000-000-000000</РегистрационныйНомер>", "<РегистрационныйНомер>" + abn.PfrRegNom + "</РегистрационныйНомер>");

                string s4 = s3.Replace("<Основной></Основной>", "<Основной>" + (i).ToString("00000") + "</Основной>");
                string s5 = s4.Replace("<Количество></Количество>", "<Количество>" + tab1.Items.Count.ToString() + "</Количество>");
                string s666 = s5.Replace("<ДатаСоставления></ДатаСоставления>", "<ДатаСоставления>" + DateTime.Now.ToString("dd.MM.yyyy") + "</ДатаСоставления>");
                string s6 = s666.Replace("<НаименованиеОрганизации></НаименованиеОрганизации>", "<НаименованиеОрганизации>" + escapeXml(getName()) + "</НаименованиеОрганизации>");
                string s7 = s6.Replace("<НаименованиеКраткое></НаименованиеКраткое>", "<НаименованиеКраткое>" + escapeXml(getShortName()) + "</НаименованиеКраткое>");
                w.WriteRaw(s7 + "\r\n");
            }
        }

        /// <summary>
        /// A legal entity uses its full organization name; otherwise the person's full name is
        /// used.
        /// </summary>
        string getName()
        {
            string ss = "";
            if (abn.isUl())
            {
                ss = abn.NaimOrg;
            }
            else
            {
                ss = abn.getFioFull();
            }

            return ss;
        }
        /// <summary>
        /// Same choice as getName, but a legal entity uses its short name.
        /// </summary>
        string getShortName()
        {
            string ss = "";
            if (abn.isUl())
            {
                ss = abn.NaimOrgShort;
            }
            else
            {
                ss = abn.getFioFull();
            }

            return ss;
        }

        /// <summary>
        /// Runs only when FormInfo.ProcInfo is set. An empty "date" field is filled with today's
        /// date in yyyy-MM-dd form.
        /// </summary>
        protected override void setAbonentInfo()
        {
            base.setAbonentInfo();
            if (FormInfo.ProcInfo != null)
            {
                var panos = findPanelMulByTagname(tab1, "КОНВЕРТАЦИЯ");
                var nomer1 = findAtribByIdFreeExt(panelFirst, "date");
                if (nomer1.getText() == "")
                {
                    setCustomValuesToFormAnyWay("date", DateTime.Now.ToString("yyyy-MM-dd"));
                }
                for (int i = 0; i < panos.Length; i++)
                {
                    PanelMul pano = panos[i];
                    // Numbering starts at 2 because the inventory template already holds
                    // НомерВпачке 1; the first КОНВЕРТАЦИЯ panel gets 2, the next 3.
                    pano.setValueToTextBoxByTagNameIfAC("НомерВпачке", (i + 2).ToString());
                }
                var stasyi = findPanelMulByTagname(tab1, "СтажДоРегистрации");
                for (int i = 0; i < stasyi.Length; i++)
                {
                    PanelMul stas = stasyi[i];
                    var periodi = findPanelMulByTagname(stas, "ПериодДеятельности");
                    // Each Количество is the number of nested period panels found inside its
                    // parent.
                    stas.setValueToTextBoxByTagNameIfAC("Количество", periodi.Length.ToString());
                }
                var periodyi = findPanelMulByTagname(tab1, "ВсеПериодыРаботы");
                for (int i = 0; i < periodyi.Length; i++)
                {
                    PanelMul period = periodyi[i];
                    var rabotyi = findPanelMulByTagname(period, "ПериодРаботы");
                    period.setValueToTextBoxByTagNameIfAC("Количество", rabotyi.Length.ToString());
                }
            }
        }

        protected override void beforeUploadActions()
        {
            // раскидать периоды
            base.beforeUploadActions();
            ReplacePeriod();
        }

        /// <summary>
        /// Within each ВсеПериодыРаботы group, rows are numbered 1, 2, 3 in panel order. Panels
        /// that are not PanelPeriodRaboty or have no XML are skipped and take no number. Only the
        /// literal НомерСтроки value 1 is replaced, so rows holding any other number keep it.
        /// </summary>
        private void ReplacePeriod()
        {
            var periodyi = findPanelMulByTagname(tab1, "ВсеПериодыРаботы");
            for (int i = 0; i < periodyi.Length; i++)
            {
                PanelMul period = periodyi[i];
                var rabotyi = findPanelMulByTagname(period, "ПериодРаботы");
                int j = 1;
                foreach (var robota in rabotyi)
                {
                    var rabota0 = robota as PanelPeriodRaboty;
                    if (rabota0 == null)
                        continue;
                    var st = rabota0.getXml();
                    if (st == null)
                        continue;
                    var s1 = st.Replace("<НомерСтроки>1</НомерСтроки>", "<НомерСтроки>" + j.ToString() + "</НомерСтроки>");
                    rabota0.setNewXml(s1);
                    j++;
                }
            }
        }

        /// <summary>
        /// The package element opened in beginInfo must be closed before the base closes the
        /// enclosing elements.
        /// </summary>
        public override void endInfo(XmlTextWriter w)
        {
            base.end(w);   // закрыть ПачкаВходящихДокументов
            base.endInfo(w);
        }

        public override void setHandlers(UIElement uiTarget)
        {
            // доп элемент
            base.setHandlers(uiTarget);
            // The "placeholder1" text block is replaced by a check box tagged "date", which
            // getCheckBox later finds by that tag. The placeholder's parent must be a Panel.
            var ta = findTextBlockByIdFree(uiTarget, "placeholder1");
            if (ta != null)
            {
                var p = ta.Parent as Panel;
                p.Children.Remove(ta);
                var chb = new CheckBox();
                chb.Tag = "date";
                chb.Content = "- если необходимо выгрузить особую дату рождения";
                p.Children.Add(chb);
            }



        }
        /// <summary>
        /// Returns the first check box tagged "date" under the tab's main element, or null when
        /// there is none; once one is found, the remaining elements are ignored.
        /// </summary>
        CheckBox getCheckBox(FrameworkElement fe)
        {
            FrameworkElement fp = getMainElementOfTabItemFromElement(fe);
            
            CheckBox cb = null;
            processElements(fp, u =>
            {
                if (cb != null)
                    return;
                if (u is CheckBox)
                {
                    var cb1 = u as CheckBox;
                    if (cb1.Tag != null && cb1.Tag is string && (cb1.Tag as string).Equals("date"))
                        cb = cb1;
                }
            });
            return cb;
        }
        /// <summary>
        /// When the box is checked, a set ДатаРождения is written raw as separate day, month and
        /// year elements without zero padding; for example, day 5 becomes
        /// &lt;День&gt;5&lt;/День&gt;. All other dates use the base formatting.
        /// </summary>
        protected override string processAtrValueDatePicker(DatePicker1 dt, string txt, ref bool raw)
        {
            CheckBox cb = getCheckBox(dt);
            if (dt.Id != null && dt.Id == "ДатаРождения" && dt.SelectedDate != null && cb.IsChecked == true)
            {
                raw = true;
                DateTime dd = dt.SelectedDate.Value;
                return string.Format("<День>{0}</День><Месяц>{1}</Месяц><Год>{2}</Год>", dd.Day, dd.Month, dd.Year);
            }
            else
                return base.processAtrValueDatePicker(dt, txt, ref raw);
        }

        /// <summary>
        /// Pairs with processAtrValueDatePicker: a checked box renames ДатаРождения to
        /// ДатаРожденияОсобая so that the element name matches its day/month/year content.
        /// </summary>
        protected override string processTagNameOfNode(ITagablePanel pan1)
        {
            if (pan1.TagName == "ДатаРождения")
            {
                CheckBox cb = getCheckBox(pan1 as FrameworkElement);
                if (cb.IsChecked==true)
                {
                    return "ДатаРожденияОсобая";
                }
                else
                    return base.processTagNameOfNode(pan1);
            }
            else
            {
                return base.processTagNameOfNode(pan1);
            }
        }
        /// <summary>
        /// The reverse of the export form: when all three parts exist and the joined
        /// "day.month.year" text parses in the current culture, the box is ticked and the picker
        /// gets that text. A missing part or a failed parse leaves the panel unchanged.
        /// </summary>
        public override void xmlLoadSpecialPfrTag(PanelMul pan, XmlNode n, string tag, XmlNamespaceManager nsm1)
        {
            if (tag == "ДатаРожденияОсобая")
            {
                XmlNode node1 = n.SelectSingleNode("ДатаРожденияОсобая/День");
                XmlNode node2 = n.SelectSingleNode("ДатаРожденияОсобая/Месяц");
                XmlNode node3 = n.SelectSingleNode("ДатаРожденияОсобая/Год");
                if (node1 != null && node2 != null && node3 != null)
                {
                    string s1 = string.Format("{0}.{1}.{2}", node1.InnerText, node2.InnerText, node3.InnerText);
                    DateTime dt;
                    if (DateTime.TryParse(s1, out dt))
                    {
                        var dp1 = findDatePickerById(pan, "ДатаРождения");
                        var cb = getCheckBox(dp1);
                        cb.IsChecked = true;
                        dp1.setText(s1);
                    }
                }
            }
            else
                base.xmlLoadSpecialPfrTag(pan, n, tag, nsm1);
        }
    }
}
