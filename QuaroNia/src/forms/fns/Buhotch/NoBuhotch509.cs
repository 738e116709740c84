/*
 * Extends a hierarchical form processor with a balance check on the liability section, a panel for
 * attaching an external PDF to the explanations and audit-conclusion sections, and the handling of
 * those attachments on export and save/load. The shared state is mapOuters, which maps a section
 * tag name to the full path of its attached file. The selection and clear buttons and
 * xmlLoadFromDoc write it, and afterVisualize, isNeedPassRazdel, the export writers and
 * writeAttachments read it. On export, beforeUpload clears badOuters, beforeUploadExt copies each
 * attachment next to the output file and records missing sources, and afterUpload reports them.
 * After a file is written, afterVisualize(string) replaces the INN_STUB and KPP_STUB placeholders
 * in it, using code page 1251.
 */
using CommonWpfLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using WpfFormsLib;
using WpfFormsLib.classes;
using WpfFormsLib.classes.nabivalka.panelext;
using WpfFormsLib.forms;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CommonLib.util;

namespace QuaroNia.forms.fns.Buhotch
{
    /// <summary>
    /// Each override below calls its base implementation first, then adds behaviour specific to
    /// this form.
    /// </summary>
    public class NoBuhotch509 : proc2018_hierar
    {
        /// <summary>
        /// dockSelect holds the select and clear attachment controls, and dockSelect1 holds only an
        /// info block. Both start collapsed, and afterVisualize(PanelLight) shows or hides them for
        /// the selected section.
        /// </summary>
        DockPanel dockSelect, dockSelect1;
        TextBox tbSelect;

        /// <summary>
        /// NAIM_PZ and NAIM_AZ are the attribute tags that receive the attachment's file name.
        /// RAZD_POJASN and RAZD_AUDIT are the tags of the two sections that can carry an
        /// attachment.
        /// </summary>
        const string NAIM_PZ = "НаимФайлПЗ", NAIM_AZ = "НаимФайлАЗ";
        const string RAZD_POJASN = "Пояснения", RAZD_AUDIT = "АудитЗакл";
        /// <summary>
        /// These virtual properties let a subclass rename the audit section tag, its file-name
        /// attribute and the capital section tag; the constants above are the defaults. Some
        /// methods use RAZD_POJASN and NAIM_PZ directly, so those two cannot be renamed this way.
        /// </summary>
        protected virtual string AuditZaklTag => RAZD_AUDIT;
        protected virtual string NaimFileAz_AtrName => NAIM_AZ;
        protected virtual string KapRezTagName => "КапРез";

        Button btnLoad = null;

        /// <summary>
        /// At most one attachment is kept per section tag; selecting a file again for the same tag
        /// replaces the stored path.
        /// </summary>
        Dictionary<string, string> mapOuters = new Dictionary<string, string>();
        Dictionary<string, string> mapOutTags = new Dictionary<string, string>() { { "Пояснения", "Пояснения" },
        { "АудитЗакл", "АудитЗакл" }
        };
        /// <summary>
        /// Holds the source paths that were not found on disk during the current export. It is
        /// reset in beforeUpload, filled by writeRazdelOtherWay1/2 and reported in afterUpload.
        /// </summary>
        List<string> badOuters = new List<string>();

        /// <summary>
        /// Runs the balance check on three columns of the liability section, adding warnings after
        /// the base checks.
        /// </summary>
        protected override void controlManual(List<PanelError> res)
        {
            base.controlManual(res);

            this.check1400(res, "СумОтч");
            this.check1400(res, "СумПрдщ");
            this.check1400(res, "СумПрдшв");
        }

        /// <summary>
        /// Adds the capital value (or the target-financing value when capital is excluded) to the
        /// long-term and short-term liability values in column grafa, then compares the sum with
        /// the section's own total. A mismatch produces a warning, not an error. For example, 10 +
        /// 5 + 0 = 15 against a total of 16 adds a warning. Empty or unparsable values count as 0
        /// through getDoubleOrZero.
        /// </summary>
        void check1400(List<PanelError> a, string grafa)
        {
            double sum1400 = 0;
            var rTpassiv = this.getRazdelByAbsoluteTag("Пассив");
            var raz1420a = rTpassiv.getPanelOwnByTagName(KapRezTagName);
            var raz1430 = rTpassiv.getPanelOwnByTagName("ЦелевФин");
            var raz1450 = rTpassiv.getPanelOwnByTagName("ДолгосрОбяз");
            var raz1550 = rTpassiv.getPanelOwnByTagName("КраткосрОбяз");
            var atrGrafa = rTpassiv.getAtribByTagname(grafa);
            // Only one of the capital and target-financing sections enters the sum, chosen by the
            // capital section's Excluded flag.
            if (!raz1420a.Excluded)
            {
                sum1400 = FormProcGeneric.getDoubleOrZero(raz1420a.getAtribValueByTagname(grafa));
            }
            else
            {
                sum1400 = FormProcGeneric.getDoubleOrZero(raz1430.getAtribValueByTagname(grafa));
            }

            var sum1450 = FormProcGeneric.getDoubleOrZero(raz1450.getAtribValueByTagname(grafa));
            var sum1550 = FormProcGeneric.getDoubleOrZero(raz1550.getAtribValueByTagname(grafa));

            var sum1600 = FormProcGeneric.getDoubleOrZero(rTpassiv.getAtribValueByTagname(grafa));

            // Both sides are truncated to long before comparing, so fractions alone do not trigger
            // the warning. For example, 0.6 + 0.6 = 1.2 becomes 1, which matches a total of 1.2,
            // also truncated to 1.
            var best = (long)(sum1400 + sum1450 + sum1550);

            if (best != (long)sum1600)
            {
                this.addErrorHierarObjects(a, rTpassiv, atrGrafa, "должно быть равно стр. 1300 + 1400 + 1500 по соответствующим столбцам");
                // The code treats the last list item as the error that was just added and
                // downgrades it to WARN.
                var s = a.Last();
                s.ErrType = ErrorType.WARN;
            }
        }

        /// <summary>
        /// Builds the two info panels and adds them to the top of the center dock. dockSelect
        /// contains a warning line, a wrap panel with the select and clear buttons, and a read-only
        /// path box. dockSelect1 contains an info line and an empty wrap panel.
        /// </summary>
        protected override void addToCenterDock(DockPanel docCenter)
        {
            base.addToCenterDock(docCenter);

            dockSelect = new DockPanel();
            dockSelect1 = new DockPanel();

            var btnSelect = new Button() { Content = "Выбрать..." };
            btnSelect.Click += this.selectOuterPril_Click;

            tbSelect = new TextBox();
            tbSelect.IsReadOnly = true;

            var btnClear = new Button() { Content = "Очистить" };
            // The clear handler resets the path box, drops the mapping for the current tree item's
            // section, blanks both file-name attributes, then calls setMody(true) as the select
            // handler does.
            btnClear.Click += (se, ev) =>
            {
                this.tbSelect.Text = "";

                // The no-argument getHierar812 uses the selected tree item's node itself, not the
                // ExtraPrefix ancestor walk of the overload.
                var hier = this.getHierar812();


                this.mapOuters.Remove(hier.Light.TagName);

                this.clearFilename(hier.Light, NAIM_PZ);
                this.clearFilename(hier.Light, NaimFileAz_AtrName);

                nabi.setMody(true);

            };


            var warnBlock = this.getWarnBlock();
            var warnBlock1 = this.getWarnBlock1();
            DockPanel.SetDock(warnBlock, Dock.Top);
            dockSelect.Children.Add(warnBlock);
            dockSelect1.Children.Add(warnBlock1);

            var buttons = new WrapPanel();
            DockPanel.SetDock(buttons, Dock.Left);
            {
                buttons.Children.Add(btnSelect);
                buttons.Children.Add(btnClear);

                dockSelect.Children.Add(buttons);
            }
            // The path box is added last, so the DockPanel's default LastChildFill gives it the
            // remaining width to the right of the buttons.
            dockSelect.Children.Add(tbSelect);

            var buttons1 = new WrapPanel();
            DockPanel.SetDock(buttons1, Dock.Left);
            {

                dockSelect1.Children.Add(buttons1);

            }

            DockPanel.SetDock(dockSelect, Dock.Top);
            // Both panels stay hidden until afterVisualize decides they apply to the selected
            // section.
            dockSelect.Visibility = Visibility.Collapsed;
            docCenter.Children.Add(dockSelect);

            DockPanel.SetDock(dockSelect1, Dock.Top);
            dockSelect1.Visibility = Visibility.Collapsed;
            docCenter.Children.Add(dockSelect1);

        }


        /// <summary>
        /// Returns a dock with a 32×32 icon followed by wrapped bold maroon text. getWarnBlock1
        /// builds the same layout with different text.
        /// </summary>
        DockPanel getWarnBlock()
        {
            var t = new TextBlock() { Text = "Если Вы предварительно подготовили файл приложения," +
            "просто укажите путь к нему через кнопку 'Выбрать'" };
            t.TextWrapping = TextWrapping.Wrap;
            t.Margin = new Thickness(0, 2, 2, 2);
            t.Foreground = Brushes.Maroon;
            t.FontSize = 12;
            t.FontWeight = FontWeights.Bold;
            t.VerticalAlignment = VerticalAlignment.Center;

            var img = PanelNabivalka.getImagePng("documentinfo");
            img.Width = 32;
            img.Height = 32;
            img.Margin = new Thickness(3);

            var dock = new DockPanel();
            dock.Children.Add(img);
            dock.Children.Add(t);
            return dock;
        }

        DockPanel getWarnBlock1()
        {
            var t = new TextBlock() { Text = "Данные на листе представлены вместе с детализацией отдельных показателей" };
            t.TextWrapping = TextWrapping.Wrap;
            t.Margin = new Thickness(0, 2, 2, 2);
            t.Foreground = Brushes.Maroon;
            t.FontSize = 12;
            t.FontWeight = FontWeights.Bold;
            t.VerticalAlignment = VerticalAlignment.Center;

            var img = PanelNabivalka.getImagePng("documentinfo");
            img.Width = 32;
            img.Height = 32;
            img.Margin = new Thickness(3);

            var dock = new DockPanel();
            dock.Children.Add(img);
            dock.Children.Add(t);
            return dock;
        }

        /// <summary>
        /// Returns the hierarchy node behind the selected tree item. Its Header must be a
        /// PanelTreeViewItem; otherwise the as-cast yields null and reading Hierar throws.
        /// </summary>
        PanelHierar getHierar812()
        {
            var ptv1 = this.curTreeViewItem.Header as PanelTreeViewItem;
            return ptv1.Hierar;
        }

        /// <summary>
        /// Walks up from hh to the first node with a non-blank ExtraPrefix, starting with hh
        /// itself, and returns null if there is none.
        /// </summary>
        PanelHierar getHierar812(PanelHierar hh)
        {
            PanelHierar hier = hh;
            while (hier != null && string.IsNullOrWhiteSpace(hier.ExtraPrefix))
                hier = hier.Parent;

            return hier;
        }

        /// <summary>
        /// Blanks the attribute in the model and in the current panel's text box, so the visible
        /// editor matches the stored value.
        /// </summary>
        void clearFilename(PanelLight lt, string nm)
        {
            lt.setAtrValueByTag(nm, "");

            var pm = this.getCurrentPanelMul();

            pm.setValueToTextBoxByTagName(nm, "");
        }

        /// <summary>
        /// Stores only the file name without its directory, so "dir\report.pdf" becomes
        /// "report.pdf", in the NAIM_PZ attribute and the current panel's text box.
        /// </summary>
        void setFilename(string fnfull, PanelLight lt)
        {
            var fnjust = Path.GetFileName(fnfull);

            lt.setAtrValueByTag(NAIM_PZ, fnjust);

            var pm = this.getCurrentPanelMul();

            pm.setValueToTextBoxByTagName(NAIM_PZ, fnjust);
        }

        /// <summary>
        /// Same as setFilename, but for the audit file-name attribute. The select handler calls
        /// both, so one chosen file name lands in both attributes.
        /// </summary>
        void setFilename1(string fnfull, PanelLight lt)
        {
            var fnjust = Path.GetFileName(fnfull);

            lt.setAtrValueByTag(NaimFileAz_AtrName, fnjust);

            var pm = this.getCurrentPanelMul();

            pm.setValueToTextBoxByTagName(NaimFileAz_AtrName, fnjust);
        }


        /// <summary>
        /// Lets the user pick a PDF for the current section. The filter pattern is the node's
        /// ExtraPrefix plus "*.pdf", used as both the label and the pattern: prefix "X_" gives
        /// "X_*.pdf|X_*.pdf", and a blank prefix gives "*.pdf".
        /// </summary>
        void selectOuterPril_Click(object sender, RoutedEventArgs e)
        {
            var hier = this.getHierar812();

            var ofd = new Microsoft.Win32.OpenFileDialog();
            var ext = hier.ExtraPrefix + "*.pdf";
            ofd.Filter = ext + "|" + ext;
            var q = ofd.ShowDialog();
            // ShowDialog returns null or false on cancel; GetValueOrDefault turns both into false,
            // so nothing changes.
            if (q.GetValueOrDefault())
            {
                this.tbSelect.Text = ofd.FileName;

                this.setFilename(ofd.FileName, hier.Light);
                this.setFilename1(ofd.FileName, hier.Light);

                this.tbSelect.ToolTip = ofd.FileName;

                // The full path, not just the file name, is kept under the section's tag; the file
                // is copied from this path at export time.
                var ind = hier.Light.TagName;
                if (this.mapOuters.ContainsKey(ind))
                {
                    this.mapOuters[ind] = ofd.FileName;
                }
                else
                {
                    this.mapOuters.Add(ind, ofd.FileName);
                }

                nabi.setMody(true);
            }
        }



        /// <summary>
        /// Only delegates to the base implementation.
        /// </summary>
        public override void createRes1(Stream targetStream, bool isPreview)
        {
            base.createRes1(targetStream, isPreview);
        }

        /// <summary>
        /// Returns true for a section whose nearest ancestor with an ExtraPrefix has an attachment
        /// in mapOuters; otherwise the base decides.
        /// </summary>
        protected override bool isNeedPassRazdel(PanelLight panelLight)
        {
            var hier = this.getHierar812(panelLight.ParentHierar);
            if (hier != null && this.mapOuters.ContainsKey(hier.Light.TagName))
                return true;

            return base.isNeedPassRazdel(panelLight);
        }


        /// <summary>
        /// Resets the missing-file list so afterUpload reports only what failed in this export.
        /// </summary>
        public override void beforeUpload()
        {
            base.beforeUpload();
            this.badOuters.Clear();
        }

        /// <summary>
        /// Attachment files are copied only for file exports, not database save/load. Each of the
        /// two sections is handled only when not excluded, into the directory of the output file
        /// full.
        /// </summary>
        public override void beforeUploadExt(string full)
        {
            base.beforeUploadExt(full);
            if (!this.IsDatabaseSaveLoad)
            {
                var lr4 = this.getRazdelByAbsoluteTag(RAZD_POJASN);
                if (!lr4.Excluded)
                {
                    var dir = Path.GetDirectoryName(full);
                    this.writeRazdelOtherWay1(lr4, dir, full);
                }
                var lr5 = this.getRazdelByAbsoluteTag(AuditZaklTag);
                if (!lr5.Excluded)
                {
                    var dir = Path.GetDirectoryName(full);
                    this.writeRazdelOtherWay2(lr5, dir, full);
                }
            }
        }

        /// <summary>
        /// Shows one message naming the single missing file, or one message listing several files
        /// separated by CRLF. Nothing is shown when all attachments were found.
        /// </summary>
        public override void afterUpload(string full)
        {
            base.afterUpload(full);

            if (this.badOuters.Count > 0)
            {
                if (this.badOuters.Count == 1)
                {
                    var rw = "Прикрепленный файл приложения не был выгружен (не найден на диске):\r\n" +
                         this.badOuters[0];

                    engineLib.tell(rw);
                }
                else
                {
                    var rw = "Следующие прикрепленные файлы приложения не были выгружены (не найдены на диске):\r\n" +
                        string.Join("\r\n", this.badOuters);

                    engineLib.tell(rw);

                }
            }
        }


       
        /// <summary>
        /// Builds a new name from the output file's name split on '_': parts 2, 3, 4, 6 and 5 (5
        /// and 6 swapped), then a fresh GUID in "N" format (32 hex digits, no hyphens), then the
        /// source extension. For example, "a_b_c_d_e_f_g" with a .pdf source gives
        /// "NO_BUHPZ_c_d_e_g_f_&lt;guid&gt;.pdf". The output name must have at least seven parts,
        /// or the indexing throws.
        /// </summary>
        void writeRazdelOtherWay1(PanelLight lt, string dir, string full)
        {
            if (this.mapOuters.ContainsKey(lt.TagName))
            {
                var s = this.mapOuters[lt.TagName];
                var ext = Path.GetExtension(s);

                var jstFull = Path.GetFileNameWithoutExtension(full);
                var items = jstFull.Split('_');

                var sw = $"NO_BUHPZ_{items[2]}_{items[3]}_{items[4]}_{items[6]}_{items[5]}_{Guid.NewGuid().ToString("N")}" + ext;
                var fne = Path.Combine(dir, sw);

                // The generated name is written into the attribute before copying, so the exported
                // data refers to the copy, not the original file.
                lt.setAtrValueByTag(NAIM_PZ, sw);

                var pm = this.getCurrentPanelMul();

                // The text box is updated only when the visible panel is this section, because
                // getCurrentPanelMul returns whichever panel is shown.
                if (pm.TagName == lt.TagName)
                    pm.setValueToTextBoxByTagName(NAIM_PZ, sw);

                // When source and target are the same path (compared case-insensitively), no copy
                // is made and only the file's existence is checked. Otherwise an existing source
                // is copied with overwrite, and a missing one is recorded in badOuters.
                if (s.ToLower() == fne.ToLower())
                {
                    if (!File.Exists(s))
                    {
                        this.badOuters.Add(s);
                    }
                }
                else
                {
                    if (File.Exists(s))
                    {
                        File.Copy(s, fne, true);
                    }
                    else
                    {
                        this.badOuters.Add(s);
                    }
                }
            }
        }

        /// <summary>
        /// Same procedure as writeRazdelOtherWay1, but with the NO_BUHAZ prefix and the audit
        /// file-name attribute.
        /// </summary>
        void writeRazdelOtherWay2(PanelLight lt, string dir, string full)
        {
            if (this.mapOuters.ContainsKey(lt.TagName))
            {
                var s = this.mapOuters[lt.TagName];
                var ext = Path.GetExtension(s);

                var jstFull = Path.GetFileNameWithoutExtension(full);
                var items = jstFull.Split('_');

                var sw = $"NO_BUHAZ_{items[2]}_{items[3]}_{items[4]}_{items[6]}_{items[5]}_{Guid.NewGuid().ToString("N")}" + ext;
                var fne = Path.Combine(dir, sw);

                lt.setAtrValueByTag(NaimFileAz_AtrName, sw);

                var pm = this.getCurrentPanelMul();

                if (pm.TagName == lt.TagName)
                    pm.setValueToTextBoxByTagName(NaimFileAz_AtrName, sw);

                if (s.ToLower() == fne.ToLower())
                {
                    if (!File.Exists(s))
                    {
                        this.badOuters.Add(s);
                    }
                }
                else
                {
                    if (File.Exists(s))
                    {
                        File.Copy(s, fne, true);
                    }
                    else
                    {
                        this.badOuters.Add(s);
                    }
                }
            }
        }


        /// <summary>
        /// Builds an error that points at a whole section through its display name and parent tree
        /// item, with no attached object.
        /// </summary>
        void addErrOfRazdel(List<PanelError> res,PanelHierar h, string txt)
        {
            var pe = new PanelError();
            pe.Text = txt;
            pe.RazdelName = h.DisplayName;
            pe.TreeViewItem = h.ParentTreeViewItem;
            res.Add(pe);
        }

        /// <summary>
        /// Resolves "Документ\НДС\" + s. For "Файл12" it returns that node's first child; for any
        /// other name it returns the first grandchild. The child lists must not be empty.
        /// </summary>
        PanelHierar getHierarByPril(string s)
        {
            var hier = this.hierarMain.getChildRazdelByXpath("Документ\\НДС\\" + s);

            PanelHierar hier2;
            if (s == "Файл12")
            {
                hier2 = hier.listChildHierarhs[0];
            }
            else
                hier2 = hier.listChildHierarhs[0].listChildHierarhs[0];

            return hier2;
        }


        /// <summary>
        /// Like addErrOfRazdel, but attaches the text to a specific object pa through addObjects.
        /// </summary>
        void addErr(List<PanelError> res, string txt, PanelHierar h, object pa)
        {
            var pe = new PanelError();
            pe.RazdelName = h.DisplayName;
            pe.TreeViewItem = h.ParentTreeViewItem;


            pe.addObjects(pa, txt);

            res.Add(pe);

        }
        protected override string getTooltipForSortButton()
        {
            return "Сортирует дочерние разделы по порядковому номеру";
        }

        /// <summary>
        /// After confirmation, replaces all child sections of the selected tree item with rows read
        /// from a chosen XML file. The selected node must have an ancestor with a non-blank
        /// ExtraPrefix, because the loop below has no null stop. That prefix builds the file
        /// filter, as in selectOuterPril_Click.
        /// </summary>
        void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var res = engineLib.ask("Загрузка из внешнего файла приложения удалит все приложения в текущем разделе. Хотите продолжить?");
                if (!res)
                    return;

                var ptv = this.curTreeViewItem.Header as PanelTreeViewItem;

                var parLt = ptv.Hierar.Parent;
                while (string.IsNullOrWhiteSpace(parLt.ExtraPrefix))
                {
                    parLt = parLt.Parent;
                }

                if (this.curTreeViewItem.Items.Count > 0)
                {
                    // Always removes item 0 until none remain, dropping each child from both the
                    // tree and its parent's listChildHierarhs so the two stay in step.
                    while (this.curTreeViewItem.Items.Count > 0)
                    {
                        var TVI = this.curTreeViewItem.Items[0] as TreeViewItem;
                        var header = TVI.Header as PanelTreeViewItem;

                        header.Hierar.Parent.listChildHierarhs.Remove(header.Hierar);
                        this.curTreeViewItem.Items.Remove(TVI);
                    }
                }

                var fi = this.FormInfo;
                var ofd = new Microsoft.Win32.OpenFileDialog();
                ofd.Filter = parLt.ExtraPrefix + "*.xml|" + parLt.ExtraPrefix + "*.xml";

                // Tries the last load directory, then the save path. If the chosen directory no
                // longer exists, it falls back to the save path.
                var pathToSet = fi.Proc.Dir.getInitialDirToLoad();

                if (string.IsNullOrWhiteSpace(pathToSet))
                    pathToSet = fi.Proc.Dir.getPathToSave();

                if (!string.IsNullOrWhiteSpace(pathToSet))
                {
                    if (!Directory.Exists(pathToSet))
                    {
                        pathToSet = fi.Proc.Dir.getPathToSave();
                    }
                    ofd.InitialDirectory = pathToSet;
                }

                string fn;
                var q = ofd.ShowDialog();
                if (q.GetValueOrDefault())
                {
                    fn = ofd.FileName;
                    // importedFromWay records the loaded file's path; xmlLoadFromDoc later uses
                    // its directory to resolve attached file names.
                    this.importedFromWay = fn;

                    fi.Proc.Dir.setPathForImport(Path.GetDirectoryName(ofd.FileName));
                    ((SettHelper)engineLib.settHelper).save();

                }
                else
                    return;

                var doc = new System.Xml.XmlDocument();
                try
                {
                    using (var ts = engineLib.getStreamFromFile(fn))
                    {
                        doc.Load(ts);
                        ts.Close();
                    }
                }
                catch (Exception ex)
                {
                    engineLib.runEx(ex);
                    return;
                }

                // The XPath of the rows depends on the section. Under a "Файл12" parent it is a
                // fixed path; otherwise it is "Документ/<tag>/<mapStra[tag]>", so "КнигаПрод"
                // gives "Документ/КнигаПрод/КнПродСтр". A tag missing from mapStra throws
                // KeyNotFoundException, which the outer catch reports.
                String toGetElementLowestName;
                if (ptv.Hierar.Parent.Light.TagName == "Файл12")
                {
                    toGetElementLowestName = "Документ/ВыстСчФ_173.5";
                }
                else
                {
                    var ttt = mapStra[ptv.Hierar.Light.TagName];
                    toGetElementLowestName = "Документ/" + ptv.Hierar.Light.TagName + "/" + ttt;
                }

                var nodes = doc.DocumentElement.SelectNodes(toGetElementLowestName);
                // Each matching XML node becomes a new child built from the section's "elem"
                // template, filled from the node, marked not excluded and added to both the tree
                // and the model.
                foreach (System.Xml.XmlNode node in nodes)
                {
                    var lt = new PanelLight(this);
                    var ee = ptv.Hierar.getNodeElem();
                    var elemNode = ee.SelectSingleNode("elem");


                    var hierNew = this.createHierarhFromElemNode(elemNode);
                    hierNew.Light.loadFromNode(node);

                    hierNew.Light.Excluded = false;

                    var tvi = this.getTreeViewItemFromHierar(hierNew);

                    this.curTreeViewItem.Items.Add(tvi);
                    ptv.Hierar.addChildHier(hierNew);
                }

                // The first attribute of Документ whose name starts with ПризнСвед is copied into
                // the section's attribute of the same prefix; if none is found, an empty string is
                // written.
                var elemDoc = doc.DocumentElement.SelectSingleNode("Документ");
                
                var umatch = "";
                foreach (System.Xml.XmlAttribute aas in elemDoc.Attributes)
                { 
                    if (aas.Name.StartsWith("ПризнСвед"))
                    {
                        umatch = aas.Value;
                        break;
                    }
                }

                ptv.turn(true);
                this.getCurrentPanelMul().Excluded = false;
                this.curTreeViewItem.IsExpanded = true;
                

                var atrId = ptv.Hierar.Light.getAtribByTagnameStart("ПризнСвед");
                if (atrId != null)
                    atrId.Value = umatch;

                this.visualizeViaTree();

                nabi.setMody(true);
            }
            catch (Exception ex)
            {
                engineLib.runEx(ex);
            }

        }


        /// <summary>
        /// Replaces the selected item's children by loading a whole XML document. The loop removes
        /// item 0 while more than one remains, so the last child is kept. It calls
        /// base.xmlLoadFromDoc, which skips this class's override, so attachment paths are not
        /// re-read here.
        /// </summary>
        void btnLoad_Click1(object sender, RoutedEventArgs e)
        {
            var ptv = this.curTreeViewItem.Header as PanelTreeViewItem;

            var parLt = ptv.Hierar.Parent;
            while (string.IsNullOrWhiteSpace(parLt.ExtraPrefix))
            {
                parLt = parLt.Parent;
            }

            if (this.curTreeViewItem.Items.Count > 1)
            {


                while (this.curTreeViewItem.Items.Count > 1)
                {
                    var TVI = this.curTreeViewItem.Items[0] as TreeViewItem;
                    var header = TVI.Header as PanelTreeViewItem;

                    header.Hierar.Parent.listChildHierarhs.Remove(header.Hierar);
                    this.curTreeViewItem.Items.Remove(TVI);

                }
            }

            var fi = this.FormInfo;
            var ofd = new Microsoft.Win32.OpenFileDialog();
            ofd.Filter = parLt.ExtraPrefix + "*.xml|" + parLt.ExtraPrefix + "*.xml";

            var pathToSet = fi.Proc.Dir.getInitialDirToLoad();

            if (string.IsNullOrWhiteSpace(pathToSet))
                pathToSet = fi.Proc.Dir.getPathToSave();

            if (!string.IsNullOrWhiteSpace(pathToSet))
            {
                if (!Directory.Exists(pathToSet))
                {
                    pathToSet = fi.Proc.Dir.getPathToSave();
                }
                ofd.InitialDirectory = pathToSet;
            }

            string fn;
            var q = ofd.ShowDialog();
            if (q.GetValueOrDefault())
            {
                fn = ofd.FileName;
                this.importedFromWay = fn;

                fi.Proc.Dir.setPathForImport(Path.GetDirectoryName(ofd.FileName));
                ((SettHelper)engineLib.settHelper).save();

            }
            else
                return;

            var doc = new System.Xml.XmlDocument();
            try
            {
                using (var ts = engineLib.getStreamFromFile(fn))
                {
                    doc.Load(ts);
                    ts.Close();
                }
            }
            catch (Exception ex)
            {
                engineLib.runEx(ex);
                return;
            }

            base.xmlLoadFromDoc(doc);

            // After the load, the current item is reset to the node's parent tree item, which is
            // then expanded, switched on child by child and selected.
            this.curTreeViewItem = ptv.Hierar.ParentTreeViewItem;
            
            ptv.Hierar.Light.Excluded = false;

            this.getCurrentPanelMul().Excluded = false;
            this.curTreeViewItem.IsExpanded = true;

            foreach (TreeViewItem item in this.curTreeViewItem.Items)
            {
                var ptv2 = item.Header as PanelTreeViewItem;
                ptv2.turn(true);
            }

            
            this.visualizeViaTree();
            this.curTreeViewItem.IsSelected = true;

            nabi.setMody(true);

        }

        /// <summary>
        /// Shows the load button and the attachment panel for the sections in enableTags and for
        /// sections whose parent node's parent is "Файл12". Fills the path box from mapOuters for
        /// the selected node and disables the panel when the section is excluded. dockSelect1 is
        /// shown only for the tags in enableTags1. The Parent chain is read only when the
        /// enableTags test fails.
        /// </summary>
        protected override void afterVisualize(PanelLight current)
        {
            base.afterVisualize(current);

            if (btnLoad != null)
            {
                if (this.enableTags.Contains(current.TagName) || current.ParentHierar.Parent.Light.TagName == "Файл12")
                    btnLoad.Visibility = Visibility.Visible;
                else
                    btnLoad.Visibility = Visibility.Collapsed;
            }
            if (this.dockSelect != null)
            {
                if (this.enableTags.Contains(current.TagName) || current.ParentHierar.Parent.Light.TagName == "Файл12")
                {
                    this.dockSelect.Visibility = Visibility.Visible;

                    var hier = this.getHierar812();
                    if (this.mapOuters.ContainsKey(hier.Light.TagName))
                    {
                        this.tbSelect.Text = this.mapOuters[hier.Light.TagName];
                    }
                    else
                    {
                        this.tbSelect.Text = "";
                    }

                    this.dockSelect.IsEnabled = !current.Excluded;
                }
                else this.dockSelect.Visibility = Visibility.Collapsed;
            }
            if (this.dockSelect1 != null)
            {
                if (this.enableTags1.Contains(current.TagName))
                {
                    this.dockSelect1.Visibility = Visibility.Visible;
                    this.dockSelect1.IsEnabled = !current.Excluded;
                }
                else this.dockSelect1.Visibility = Visibility.Collapsed;
            }

        }

        /// <summary>
        /// In file export only (isdb false), writes an empty СумУплНП element for the НДС section
        /// when Документ's ПоМесту is "231" and that sub-panel is excluded or empty.
        /// </summary>
        public override void beforeLightSubPanelsWrite(PanelLight panelLight, System.Xml.XmlTextWriter w, bool isdb)
        {
            base.beforeLightSubPanelsWrite(panelLight, w, isdb);

            if (panelLight.TagName == "НДС" && isdb == false)
            {
                var doc = this.hierarMain.getChildRazdelByXpath("Документ");

                var po_mestu = doc.Light.getAtribValueByTagname("ПоМесту");
                if (po_mestu == "231")
                {
                    var sum = panelLight.getPanelOwnByTagName("СумУплНП");

                    if (sum.Excluded || string.IsNullOrEmpty(sum.getFullText()))
                    {
                        w.WriteStartElement("СумУплНП");

                        w.WriteEndElement();
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the attachment panel's enabled state in step with the section's exclusion, using
        /// the same section test as afterVisualize.
        /// </summary>
        protected override void razdelExcludeChange(PanelLight current, PanelMul p)
        {
            base.razdelExcludeChange(current, p);
            if (this.enableTags.Contains(current.TagName) || current.ParentHierar.Parent.Light.TagName == "Файл12")
            {
                this.dockSelect.IsEnabled = !current.Excluded;
            }
        }


        /// <summary>
        /// Returns the Период attribute of the Документ node; that attribute must exist, or Value
        /// throws.
        /// </summary>
        string getPeriod()
        {
            var nivo0 = this.hierarMain.getChildRazdelByXpath("Документ");

            var atrPeriod = nivo0.Light.getAtribByTagname("Период");
            return atrPeriod.Value;
        }

        /// <summary>
        /// Post-processes the written file fn. The placeholder INN_STUB becomes ИННЮЛ when
        /// abn.isUl() is true and ИННФЛ otherwise. KPP_STUB becomes КПП for the first case and an
        /// empty string for the second. The initial "1" is overwritten in both branches.
        /// </summary>
        public override void afterVisualize(string fn)
        {
            base.afterVisualize(fn);

            var nivo0 = this.hierarMain.getChildRazdelByXpath("Документ");

            var atrId = nivo0.Light.getAtribByTagname("КПП");


            var val = "1";
            var kpp = "";


            if (this.abn.isUl())
            {
                val = nivo0.Light.getAtribByTagname("ИННЮЛ").Value;
                kpp = atrId.Value;

            }
            else
            {
                val = nivo0.Light.getAtribByTagname("ИННФЛ").Value;
            }


            // Reading and writing both use code page 1251, so characters keep their byte encoding
            // through the replacement.
            var s = File.ReadAllText(fn, Encoding.GetEncoding(1251));

            var sb = new StringBuilder(s);

            sb.Replace("INN_STUB", val);
            sb.Replace("KPP_STUB", kpp);

            File.WriteAllText(fn, sb.ToString(), Encoding.GetEncoding(1251));
        }

        /// <summary>
        /// When Corr is 0, the empty-section check is skipped for sections under a "Файл12"
        /// grandparent and for the two journal sections; otherwise the base decides. The null tests
        /// short-circuit before Parent and Light are read.
        /// </summary>
        protected override bool isPassRazdelCheckOfEmpty(PanelLight panelLight)
        {
            if (panelLight.ParentHierar != null && panelLight.ParentHierar.Parent != null && panelLight.ParentHierar.Parent.Light.TagName == "Файл12" && this.FormInfo.Corr == 0)
            {
                return true;
            }
            else if (panelLight.ParentHierar != null && (panelLight.ParentHierar.Light.TagName == "ЖУчВыстСчФ" || panelLight.ParentHierar.Light.TagName == "ЖУчПолучСчФ") && this.FormInfo.Corr == 0)
            {
                return true;
            }
            return base.isPassRazdelCheckOfEmpty(panelLight);
        }



        /// <summary>
        /// Extra data is written only for database saves; returning null means there is nothing
        /// extra for file exports.
        /// </summary>
        protected override Action<System.Xml.XmlTextWriter> getWriteExtraDataMethod()
        {
            if (this.IsDatabaseSaveLoad)
                return writeAttachments;
            return null;
        }



        /// <summary>
        /// Writes a "prils" element holding one "pril" per mapOuters entry (name = tag, value =
        /// full path). It then writes separate elements for the explanations and audit tags.
        /// xmlLoadFromDoc reads back only those separate elements.
        /// </summary>
        void writeAttachments(System.Xml.XmlTextWriter w)
        {
            w.WriteStartElement("prils");

            foreach (var kp in this.mapOuters)
            {
                w.WriteStartElement("pril");
                w.WriteAttributeString("name", kp.Key);
                w.WriteAttributeString("value", kp.Value);
                w.WriteEndElement();
            }

            w.WriteEndElement();

            if (this.mapOuters.ContainsKey(RAZD_POJASN))
            {
                w.WriteStartElement(RAZD_POJASN);
                w.WriteString(this.mapOuters[RAZD_POJASN]);
                w.WriteEndElement();
            }

            if (this.mapOuters.ContainsKey(AuditZaklTag))
            {
                w.WriteStartElement(AuditZaklTag);
                w.WriteString(this.mapOuters[AuditZaklTag]);
                w.WriteEndElement();
            }
        }


        /// <summary>
        /// For a database load, restores the attachment paths from the separate elements written by
        /// writeAttachments. For a file import, it un-excludes each attachment section that has
        /// text and rebuilds the attachment's full path. That path is the directory of
        /// importedFromWay plus the file-name attribute, so "D:\in\f.xml" with "pz.pdf" gives
        /// "D:\in\pz.pdf".
        /// </summary>
        public override void xmlLoadFromDoc(System.Xml.XmlDocument doc)
        {
            base.xmlLoadFromDoc(doc);

            if (this.IsDatabaseSaveLoad)
            {
                System.Xml.XmlNode nd = doc.DocumentElement.SelectSingleNode(RAZD_POJASN);
                if (nd != null)
                {
                    var tg = RAZD_POJASN;
                    if (this.mapOuters.ContainsKey(tg))
                        this.mapOuters[tg] = nd.InnerText;
                    else this.mapOuters.Add(tg, nd.InnerText);
                }

                nd = doc.DocumentElement.SelectSingleNode(AuditZaklTag);
                if (nd != null)
                {
                    var tg = AuditZaklTag;
                    if (this.mapOuters.ContainsKey(tg))
                        this.mapOuters[tg] = nd.InnerText;
                    else this.mapOuters.Add(tg, nd.InnerText);
                }
            }

            if (!this.IsDatabaseSaveLoad)
            {
                var prlp = this.getRazdelByAbsoluteTag(RAZD_POJASN);
                if (prlp != null && !string.IsNullOrEmpty(prlp.getFullText(false)))
                {
                    var ptv = prlp.ParentHierar.ParentTreeViewItem.Header as PanelTreeViewItem;
                    ptv.setExclude(false);
                }

                var node = doc.DocumentElement.SelectSingleNode("Документ/Пояснения/@НаимФайлПЗ");
                if (node != null)
                {
                    var tg = RAZD_POJASN;
                    // importedFromWay must contain a backslash; LastIndexOf would return -1 and
                    // Substring would throw.
                    var ind = this.importedFromWay.LastIndexOf("\\");
                    var pt1 = this.importedFromWay.Substring(0, ind);

                    if (this.mapOuters.ContainsKey(tg))
                        this.mapOuters[tg] = Path.Combine(pt1, node.Value);
                    else this.mapOuters.Add(tg, Path.Combine(pt1, node.Value));
                }

                var prlp1 = this.getRazdelByAbsoluteTag(AuditZaklTag);
                if (prlp1 != null && !string.IsNullOrEmpty(prlp1.getFullText(false)))
                {
                    var ptv = prlp1.ParentHierar.ParentTreeViewItem.Header as PanelTreeViewItem;
                    ptv.setExclude(false);
                }

                var node1 = doc.DocumentElement.SelectSingleNode("Документ/" + AuditZaklTag + "/@" + NaimFileAz_AtrName);
                if (node1 != null)
                {
                    var tg = AuditZaklTag;
                    var ind = this.importedFromWay.LastIndexOf("\\");
                    var pt1 = this.importedFromWay.Substring(0, ind);

                    if (this.mapOuters.ContainsKey(tg))
                        this.mapOuters[tg] = Path.Combine(pt1, node1.Value);
                    else this.mapOuters.Add(tg, Path.Combine(pt1, node1.Value));
                }
            }
        }

        /// <summary>
        /// For the "Файл" root, marks the first Пояснения panel and the first audit panel
        /// AutoActive when they exist.
        /// </summary>
        protected override void runThruPanelsManual(PanelLight spravka, int vkladkaIndex)
        {
            base.runThruPanelsManual(spravka, vkladkaIndex);

            if (spravka.TagName == "Файл")
            {
                var pl = spravka.getPanelsByXPathFull("Документ/Пояснения");
                if (pl.Count > 0) pl[0].AutoActive = true;

                var pl1 = spravka.getPanelsByXPathFull("Документ/" + AuditZaklTag);
                if (pl1.Count > 0) pl1[0].AutoActive = true;
            }
        }


        /// <summary>
        /// Returns false for the two attachment sections and leaves every other section to the base
        /// decision.
        /// </summary>
        protected override bool isIgnoreUneditableAtribs(PanelLight panelLight)
        {
            if (panelLight.TagName == RAZD_POJASN || panelLight.TagName == AuditZaklTag)
            {
                return false;
            }
            return base.isIgnoreUneditableAtribs(panelLight);
        }


        /// <summary>
        /// An expression-bodied property builds a new list on each read, so it picks up a
        /// subclass's AuditZaklTag override, which a field initializer could not.
        /// </summary>
        List<string> enableTags => new List<string>(new[] { "Пояснения", AuditZaklTag });
        /// <summary>
        /// The sheets that show the detail note panel dockSelect1.
        /// </summary>
        List<string> enableTags1 = new List<string>("Актив1,Пассив1,ФинРез1,ЦелИсп1,ОтчетИзмКап1,ДвижениеДен1".Split(','));
        /// <summary>
        /// Maps a section tag to the name of its row element, used to build the XPath in
        /// btnLoad_Click.
        /// </summary>
        Dictionary<string, string> mapStra = new Dictionary<string, string>()
        {  { "Пояснения","КнПокСтр"}, { "КнигаПокупДЛ","КнПокДЛСтр"}, {"КнигаПрод", "КнПродСтр"}, { "КнигаПродДЛ","КнПродДЛСтр"},
        { "ЖУчВыстСчФ","ЖУчВыстСчФСтр"}, { "ЖУчПолучСчФ", "ЖУчПолучСчФСтр"}
    };

    }
}
