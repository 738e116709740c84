/*
 * Extends the proc2018_hierar form so that sections can carry an outer attachment file. A
 * section's chosen file path is kept in mapOuters under the section's tag name. On file upload,
 * beforeUpload clears badOuters, beforeUploadExt copies the Пояснения attachment next to the
 * output file under a name built from that file's name, and afterUpload reports any source files
 * that were missing. On database save, getWriteExtraDataMethod supplies writeAttachments to store
 * the map, and xmlLoadFromDoc reads it back. On file import, the attachment name attribute is
 * resolved against the import folder. Other overrides control panel visibility for the selected
 * section, skip some checks, and keep the Пассив alternatives mutually exclusive.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.XPath;
using WpfFormsLib;
using WpfFormsLib.classes;
using WpfFormsLib.classes.nabivalka.panelext;
using WpfFormsLib.forms;

namespace QuaroNia.forms.fns.Boupr
{
    public class NoBoUpr503 : proc2018_hierar
    {
        /// <summary>
        /// Maps a section tag name to the full path of its attachment. It is filled by
        /// selectOuterPril_Click, loadExtraFromImported and xmlLoadFromDoc, and emptied per tag by
        /// the Clear button. Any key found here makes isNeedPassRazdel return true for panels under
        /// that hierarchy.
        /// </summary>
        Dictionary<string, string> mapOuters = new Dictionary<string, string>();
        Dictionary<string, string> mapOutTags = new Dictionary<string, string>() { { "Пояснения", "Пояснения" }, { "АудитЗакл", "АудитЗакл" } };
        /// <summary>
        /// Source paths that were not found on disk during the current upload. beforeUpload clears
        /// it, writeRazdelOtherWay1 appends to it, and afterUpload reports it.
        /// </summary>
        List<string> badOuters = new List<string>();
        /// <summary>
        /// Sections for which afterVisualize shows btnLoad and dockSelect, and whose exclusion
        /// razdelExcludeChange mirrors into dockSelect's enabled state. Sections whose hierarchy's
        /// parent is Файл12 get the same treatment. The property is virtual, so a derived form can
        /// replace the list.
        /// </summary>
        protected virtual List<string> enableTags { get; } = new List<string>(new string[] { "Пояснения", "АудитЗакл" });
        protected virtual string AuditZaklTag => "АудитЗакл";
        /// <summary>
        /// Sections for which afterVisualize shows the second notice panel, dockSelect1.
        /// </summary>
        List<string> enableTags1 = new List<string>(new string[] { "Актив1", "Пассив1", "ФинРез1", "ЦелИсп1", "ОтчетИзмКап1", "ДвижениеДен1" });
        /// <summary>
        /// Holds the first notice, the Select and Clear buttons, and the read-only path box. It
        /// stays collapsed until afterVisualize decides to show it.
        /// </summary>
        System.Windows.Controls.DockPanel dockSelect;
        System.Windows.Controls.DockPanel dockSelect1;
        System.Windows.Controls.TextBox tbSelect;
        /// <summary>
        /// Adds two extra top-docked panels below whatever the base layout puts into docCenter.
        /// Both start collapsed, and afterVisualize later shows or hides them for the selected
        /// section.
        /// </summary>
        protected override void addToCenterDock(System.Windows.Controls.DockPanel docCenter)
        {
            base.addToCenterDock(docCenter);
            dockSelect = new System.Windows.Controls.DockPanel();
            dockSelect1 = new System.Windows.Controls.DockPanel();

            var btnOpenOuter = new System.Windows.Controls.Button() { Content = "Выбрать..." };
            btnOpenOuter.Click += selectOuterPril_Click;
            tbSelect = new System.Windows.Controls.TextBox();
            tbSelect.IsReadOnly = true;
            
            var btnClear = new System.Windows.Controls.Button() { Content = "Очистить" };
            // Undoes a selection for the current tree item. It removes the map entry, blanks the
            // НаимФайлПЗ attribute on the model and in the visible text box, then calls
            // nabi.setMody(true), as the selection handler does.
            btnClear.Click += (se, ev) => {
                tbSelect.Text = "";
                var hh = getHierar812();
                // The key is the tag of the current item's own hierarchy, which is the same key
                // selectOuterPril_Click writes, so Clear removes exactly what Select stored on
                // that item.
                mapOuters.Remove(hh.Light.TagName);
                const string tt = "НаимФайлПЗ";
                hh.Light.setAtrValueByTag(tt, "");
                var pm = getCurrentPanelMul();
                pm.setValueToTextBoxByTagName(tt, "");
                nabi.setMody(true);

            };
            var warnblock = getWarnBlock();
            var warnblock1 = getWarnBlock1();
            // The warning is docked Top and the button strip Left, and tbSelect is added last, so
            // with DockPanel's default LastChildFill it takes the remaining width.
            DockPanel.SetDock(warnblock, Dock.Top);
            dockSelect.Children.Add(warnblock);
            dockSelect1.Children.Add(warnblock1);
            var wp = new WrapPanel();
            DockPanel.SetDock(wp, Dock.Left);
            wp.Children.Add(btnOpenOuter);
            wp.Children.Add(btnClear);
            dockSelect.Children.Add(wp);
            dockSelect.Children.Add(tbSelect);
            var wp1 = new WrapPanel();
            DockPanel.SetDock(wp1, Dock.Left);
            dockSelect1.Children.Add(wp1);
            DockPanel.SetDock(dockSelect, Dock.Top);
            dockSelect.Visibility = Visibility.Collapsed;
            docCenter.Children.Add(dockSelect);
            DockPanel.SetDock(dockSelect1, Dock.Top);
            dockSelect1.Visibility = Visibility.Collapsed;
            docCenter.Children.Add(dockSelect1);
        }
        /// <summary>
        /// Builds a 32×32 icon followed by bold maroon wrapping text. The icon takes DockPanel's
        /// default Left dock and the text, as the last child, fills the rest.
        /// </summary>
        private DockPanel getWarnBlock()
        {
            var tb = new TextBlock() { Text = "Если Вы предварительно подготовили файл приложения,просто укажите путь к нему через кнопку 'Выбрать'" };
            tb.TextWrapping = TextWrapping.Wrap;
            tb.Margin = new Thickness(0, 2, 2, 2);
            tb.Foreground = Brushes.Maroon;
            tb.FontSize = 12;
            tb.FontWeight = FontWeights.Bold;
            tb.VerticalAlignment = VerticalAlignment.Center;
            var img = WpfFormsLib.forms.PanelNabivalka.getImagePng("documentinfo");
            img.Width = 32;
            img.Height = 32;
            img.Margin = new Thickness(3);
            var dp = new DockPanel();
            dp.Children.Add(img);
            dp.Children.Add(tb);
            return dp;
        }
        /// <summary>
        /// Same layout as getWarnBlock, used for dockSelect1 with the text about detailed
        /// indicators.
        /// </summary>
        private DockPanel getWarnBlock1()
        {
            var tb = new TextBlock() { Text = "Данные на листе представлены вместе с детализацией отдельных показателей" };
            tb.TextWrapping = TextWrapping.Wrap;
            tb.Margin = new Thickness(0, 2, 2, 2);
            tb.Foreground = Brushes.Maroon;
            tb.FontSize = 12;
            tb.FontWeight = FontWeights.Bold;
            tb.VerticalAlignment = VerticalAlignment.Center;
            var img = WpfFormsLib.forms.PanelNabivalka.getImagePng("documentinfo");
            img.Width = 32;
            img.Height = 32;
            img.Margin = new Thickness(3);
            var dp = new DockPanel();
            dp.Children.Add(img);
            dp.Children.Add(tb);
            return dp;
        }
        /// <summary>
        /// Returns the hierarchy of the selected tree item. It requires curTreeViewItem's Header to
        /// be a PanelTreeViewItem; otherwise the as-cast yields null and reading Hierar throws
        /// NullReferenceException.
        /// </summary>
        private WpfFormsLib.classes.nabivalka.panelext.PanelHierar getHierar812()
        {
            var curHeader = (this.curTreeViewItem.Header as PanelTreeViewItem);
            return curHeader.Hierar;
        }
        /// <summary>
        /// Walks up Parent links from hh to the nearest hierarchy whose ExtraPrefix is not blank,
        /// and returns hh itself if it already has one. It returns null when hh is null or no
        /// ancestor has a prefix.
        /// </summary>
        private WpfFormsLib.classes.nabivalka.panelext.PanelHierar getHierar812(WpfFormsLib.classes.nabivalka.panelext.PanelHierar hh)
        {
            var curHier = hh;
            while (curHier != null && string.IsNullOrWhiteSpace(curHier.ExtraPrefix)) 
                curHier = curHier.Parent;
            return curHier;
        }
        /// <summary>
        /// Stores only the file name, not the directory, in the НаимФайлПЗ attribute and the
        /// current panel's text box, while mapOuters keeps the full path. For example,
        /// C:\docs\a.pdf is stored as a.pdf.
        /// </summary>
        void setFilename(string fnfull, PanelLight lt)
        {
            var fn2 = System.IO.Path.GetFileName(fnfull);
            const string tt = "НаимФайлПЗ";
            lt.setAtrValueByTag(tt, fn2);
            var pm = getCurrentPanelMul();
            pm.setValueToTextBoxByTagName(tt, fn2);
        }
        private void selectOuterPril_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var curHier = getHierar812();
            Microsoft.Win32.OpenFileDialog szzz = new Microsoft.Win32.OpenFileDialog();
            // Both the description and the pattern are ExtraPrefix followed by *.pdf. A prefix P
            // gives the filter "P*.pdf|P*.pdf", and a blank prefix gives "*.pdf|*.pdf". The prefix
            // is read from the current item's own hierarchy, not from the ancestor walk in the
            // other getHierar812 overload.
            string prefix = curHier.ExtraPrefix + "*.pdf";
            szzz.Filter = prefix + "|" + prefix;
            if (szzz.ShowDialog().GetValueOrDefault())
            {
                tbSelect.Text = szzz.FileName;
                setFilename(szzz.FileName, curHier.Light);
                tbSelect.ToolTip = szzz.FileName;
                var tag = curHier.Light.TagName;
                // Insert-or-replace, so choosing another file for the same tag overwrites the
                // earlier path.
                if (mapOuters.ContainsKey(tag)) mapOuters[tag] = szzz.FileName; else mapOuters.Add(tag, szzz.FileName);
                nabi.setMody(true);

            }
        }
        public override void createRes1(Stream targetStream, bool isPreview)
        {
            base.createRes1(targetStream, isPreview);
        }
        /// <summary>
        /// Looks up the nearest prefixed ancestor of the panel's hierarchy. If an attachment is
        /// mapped for that ancestor's tag, the panel is passed without asking the base rule;
        /// otherwise the base decides.
        /// </summary>
        protected override bool isNeedPassRazdel(WpfFormsLib.classes.nabivalka.panelext.PanelLight panelLight)
        {
            var hier = getHierar812(panelLight.ParentHierar);
            if (hier != null && mapOuters.ContainsKey(hier.Light.TagName)) // значит приложение выбрано
            {
                return true;
            }
            return base.isNeedPassRazdel(panelLight);
        }
        /// <summary>
        /// Runs before beforeUploadExt and afterUpload, so each upload's report lists only its own
        /// missing files.
        /// </summary>
        public override void beforeUpload()
        {
            base.beforeUpload();
            badOuters.Clear();
        }
        /// <summary>
        /// full is the output file path. Only file exports (not database saves) copy an attachment,
        /// and only for the Пояснения section when it is not excluded; the target folder is the
        /// output file's folder.
        /// </summary>
        public override void beforeUploadExt(string full)
        {
            base.beforeUploadExt(full);
            if (!IsDatabaseSaveLoad)
            {
                var puasn = getRazdelByAbsoluteTag("Пояснения");
                if (!puasn.Excluded)
                {
                    var dir = Path.GetDirectoryName(full);
                    writeRazdelOtherWay1(puasn, dir,full);
                }
            }
        }

        /// <summary>
        /// Shows nothing when every attachment was found, a single-file message for one miss, or a
        /// CRLF-separated list for several.
        /// </summary>
        public override void afterUpload(string full)
        {
            base.afterUpload(full);
            if (badOuters.Count > 0)
            {
                if (badOuters.Count == 1)
                {
                    var msg = $"Прикрепленный файл приложения не был выгружен (не найден на диске):\r\n{badOuters[0]}";
                    engineLib.tell(msg);
                }
                else
                {
                    var msg = $"Следующие прикрепленные файлы приложения не были выгружены (не найдены на диске):\r\n{string.Join("\r\n", badOuters)}";
                    engineLib.tell(msg);
                }

            }
            
        }
        /// <summary>
        /// Builds the attachment's target name from the output file name. That name is split on '_'
        /// and parts 2, 3, 4, 6 and 5 are used in that order, followed by a 32-hex-digit GUID and
        /// the source's extension. For example, A_B_C_D_E_F_G.xml plus x.pdf gives
        /// NO_BUHPZ_C_D_E_G_F_&lt;guid&gt;.pdf. Fewer than seven parts makes the indexing throw
        /// IndexOutOfRangeException.
        /// </summary>
        protected void writeRazdelOtherWay1(PanelLight lt, string dir, string full, string prefix = "NO_BUHPZ", string attname = "НаимФайлПЗ")
        {
            if (mapOuters.ContainsKey(lt.TagName))
            {
                string rms = mapOuters[lt.TagName];
                string rmsext = System.IO.Path.GetExtension(rms);
                var rms1 = System.IO.Path.GetFileNameWithoutExtension(full);
                var sz1 = rms1.Split('_');
                var tmp1 = $"{prefix}_{sz1[2]}_{sz1[3]}_{sz1[4]}_{sz1[6]}_{sz1[5]}_{Guid.NewGuid().ToString("N")}{rmsext}";
                string targetRms = System.IO.Path.Combine(dir, tmp1);
                // The attribute takes the new name before any copy is attempted. A missing source
                // still gets the name, and its path goes to badOuters.
                lt.setAtrValueByTag(attname, tmp1);
                var pm = getCurrentPanelMul();
                // The visible text box is only updated when the panel currently shown is this
                // section.
                if(pm.TagName== lt.TagName)
                    pm.setValueToTextBoxByTagName(attname, tmp1);
                // The comparison is case-insensitive. When the source already sits at the target
                // path no copy is made, and only its existence is checked.
                if (rms.ToLower() == targetRms.ToLower())
                {
                    if (!File.Exists(rms))
                    {
                        badOuters.Add(rms);
                    }
                }
                else if (File.Exists(rms))
                {
                    // Overwrite is true, so an existing file with the target name is replaced.
                    File.Copy(rms, targetRms, true);
                }
                else
                {
                    badOuters.Add(rms);
                }
            }
        }
        /// <summary>
        /// Creates a PanelError carrying the text, the section's display name and its parent tree
        /// item, then appends it to res.
        /// </summary>
        void addErrOfRazdel(List<PanelError> res, PanelHierar h, string txt)
        {
            var pe=new PanelError();
            pe.Text = txt;
            pe.RazdelName = h.DisplayName;
            pe.TreeViewItem = h.ParentTreeViewItem;
            res.Add(pe);
        }
        /// <summary>
        /// Resolves Документ\НДС\{s} and then takes first children: one level down for Файл12, two
        /// levels down for any other s.
        /// </summary>
        private PanelHierar getHierarByPril(string s)
        {
            var hFile = hierarMain.getChildRazdelByXpath($"Документ\\НДС\\{s}");
            PanelHierar r;
            if (s == "Файл12")
            {
                r = hFile.listChildHierarhs[0];
            }
            else r = hFile.listChildHierarhs[0].listChildHierarhs[0];
            return r;
        }
        /// <summary>
        /// Like addErrOfRazdel, but the text is attached together with the object pa through
        /// addObjects instead of being set as the error text.
        /// </summary>
        private void addErr(List<PanelError> res,string txt, PanelHierar h, object pa)
        {
            var pe=new PanelError();
            pe.RazdelName = h.DisplayName;
            pe.TreeViewItem = h.ParentTreeViewItem;
            pe.addObjects(pa,txt);
            res.Add(pe);
        }
        protected override string getTooltipForSortButton()
        {
            return "Сортирует дочерние разделы по порядковому номеру";
        }

        /// <summary>
        /// After a confirmation, this empties the current tree item and rebuilds its children from
        /// an external XML file. One child hierarchy is created per matching node, each from the
        /// current hierarchy's elem template. Errors anywhere are passed to engineLib.runEx.
        /// </summary>
        private void kill_btnLoad_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!engineLib.ask("Загрузка из внешнего файла приложения удалит все приложения в текущем разделе. Хотите продолжить?")) return;




                var header = (this.curTreeViewItem.Header as PanelTreeViewItem);
                var curHier = header.Hierar;
                var prntParent = curHier.Parent;
                while (string.IsNullOrWhiteSpace(prntParent.ExtraPrefix)) prntParent = prntParent.Parent;
                if (curTreeViewItem.Items.Count > 0)
                {
                    // Items[0] is removed each pass and the same hierarchy is dropped from its
                    // parent's child list, which keeps the tree and the model in step until both
                    // are empty.
                    while(curTreeViewItem.Items.Count > 0)
                    {
                        var tvi = (curTreeViewItem.Items[0] as TreeViewItem);
                        var ph = tvi.Header as PanelTreeViewItem;
                        ph.Hierar.Parent.listChildHierarhs.Remove(ph.Hierar);
                        curTreeViewItem.Items.Remove(tvi);
                    }

                }
                var fi = FormInfo;
                var szLoad = new Microsoft.Win32.OpenFileDialog();
                szLoad.Filter = prntParent.ExtraPrefix + "*.xml|" + prntParent.ExtraPrefix + "*.xml";
                //проверка пути, чтобы путь был для импорта
                var curPath = fi.Proc.Dir.getInitialDirToLoad();
                if (String.IsNullOrWhiteSpace(curPath)) curPath = fi.Proc.Dir.getPathToSave();
                if (!String.IsNullOrWhiteSpace(curPath))
                {
                    if (!System.IO.Directory.Exists(curPath))
                        curPath = fi.Proc.Dir.getPathToSave();
                    szLoad.InitialDirectory = curPath;
                }
                string fnLoad1;
                if (szLoad.ShowDialog().GetValueOrDefault())
                {
                    fnLoad1 = szLoad.FileName;
                    // importedFromWay keeps the chosen path, and xmlLoadFromDoc and
                    // loadExtraFromImported later derive the attachment folder from it. The folder
                    // is also saved as the next import location.
                    this.importedFromWay = fnLoad1;
                    fi.Proc.Dir.setPathForImport(System.IO.Path.GetDirectoryName(szLoad.FileName));
                    engineLib.settHelper.save();
                }
                else return;

                var doc = new System.Xml.XmlDocument();
                try
                {
                    using (Stream fsStream = engineLib.getStreamFromFile(fnLoad1))
                    {
                        doc.Load(fsStream);
                        fsStream.Close();
                    }
                }
                catch (Exception ex)
                {
                    engineLib.runEx(ex);
                    return;
                }
                string xp;
                // Children of Файл12 read Документ/ВыстСчФ_173.5. Other sections read
                // Документ/{tag}/{row} with the row name taken from mapStra; for example,
                // КнигаПрод gives Документ/КнигаПрод/КнПродСтр. A tag missing from mapStra throws
                // KeyNotFoundException.
                if (header.Hierar.Parent.Light.TagName == "Файл12")
                {
                    xp = $"Документ/ВыстСчФ_173.5";
                }
                else
                {
                    var ss = mapStra[header.Hierar.Light.TagName];
                    xp = $"Документ/{header.Hierar.Light.TagName}/{ss}";
                }

                var nodes = doc.DocumentElement.SelectNodes(xp);
                foreach (XmlNode nn in nodes)
                {
                    var lh = new PanelLight(this);
                    // Every new child is cloned from the first elem under the current hierarchy's
                    // node template, filled from the XML node, forced to included, and then added
                    // to both the tree and the model.
                    var tmp1 = header.Hierar.getNodeElem();
                    var tmp2 = tmp1.SelectSingleNode("elem");
                    var h111 = createHierarhFromElemNode(tmp2, null, null);

                    h111.Light.loadFromNode(nn);
                    h111.Light.Excluded = false;
                    var r = getTreeViewItemFromHierar(h111);
                    this.curTreeViewItem.Items.Add(r);
                    header.Hierar.addChildHier(h111);
                }
                // Copies the value of the first attribute of Документ whose name begins with
                // ПризнСвед into the section's attribute of the same prefix. The value is an empty
                // string when no such attribute exists.
                var root = doc.DocumentElement.SelectSingleNode("Документ");
                var mainpriz = "";
                foreach (XmlAttribute atr in root.Attributes)
                {
                    if (atr.Name.StartsWith("ПризнСвед"))
                    {
                        mainpriz = atr.Value;
                        break;
                    }
                }

                header.turn(true);
                this.getCurrentPanelMul().Excluded = false;
                this.curTreeViewItem.IsExpanded = true;
                var curAtr = header.Hierar.Light.getAtribByTagnameStart("ПризнСвед");
                if (curAtr != null) curAtr.Value = mainpriz;
                visualizeViaTree();
                nabi.setMody(true);

            }
            catch (Exception ex)
            {
                engineLib.runEx(ex);
            }
        }
        /// <summary>
        /// Keeps the last child of the current item and removes the others, then loads the whole
        /// chosen XML through base.xmlLoadFromDoc. Because of that call, this class's own
        /// attachment handling in xmlLoadFromDoc does not run here.
        /// </summary>
        private void btnLoad_Click1(object sender, RoutedEventArgs e)
        {
            var header = (this.curTreeViewItem.Header as PanelTreeViewItem);
            var curHier = header.Hierar;
            var prntParent = curHier.Parent;
            while (string.IsNullOrWhiteSpace(prntParent.ExtraPrefix)) prntParent = prntParent.Parent;
            // The loop always removes the first item while more than one remains; for example,
            // with four children the first three go and the last stays.
            if(curTreeViewItem.Items.Count > 1)
            {
                while(curTreeViewItem.Items.Count > 1)
                {
                    var tvi = (curTreeViewItem.Items[0] as TreeViewItem);
                    var ph = tvi.Header as PanelTreeViewItem;
                    ph.Hierar.Parent.listChildHierarhs.Remove(ph.Hierar);
                    curTreeViewItem.Items.Remove(tvi);
                }
               
            }
            var fi = FormInfo;
            var szLoad = new Microsoft.Win32.OpenFileDialog();
            szLoad.Filter = prntParent.ExtraPrefix + "*.xml|" + prntParent.ExtraPrefix + "*.xml";
            //проверка пути, чтобы путь был для импорта
            var curPath = fi.Proc.Dir.getInitialDirToLoad();
            if (String.IsNullOrWhiteSpace(curPath)) curPath = fi.Proc.Dir.getPathToSave();
            if (!String.IsNullOrWhiteSpace(curPath))
            {
                if (!System.IO.Directory.Exists(curPath))
                    curPath = fi.Proc.Dir.getPathToSave();
                szLoad.InitialDirectory = curPath;
            }
            string fnLoad1;
            if (szLoad.ShowDialog().GetValueOrDefault())
            {
                fnLoad1 = szLoad.FileName;
                this.importedFromWay = fnLoad1;
                fi.Proc.Dir.setPathForImport(System.IO.Path.GetDirectoryName(szLoad.FileName));
                engineLib.settHelper.save();
            }
            else return;
                           
            var doc = new System.Xml.XmlDocument();
            try
            {
                using (Stream fsStream = engineLib.getStreamFromFile(fnLoad1))
                {
                    doc.Load(fsStream);
                    fsStream.Close();
                }
            }
            catch (Exception ex)
            {
                engineLib.runEx(ex);
                return;
            }
            base.xmlLoadFromDoc(doc);
            // After the load, the selection moves to the hierarchy's parent tree item, every child
            // of it is turned on, and that parent item is selected again once the tree is redrawn.
            this.curTreeViewItem = header.Hierar.ParentTreeViewItem;
            header.Hierar.Light.Excluded = false;
            this.getCurrentPanelMul().Excluded = false;
            this.curTreeViewItem.IsExpanded = true;
            
            foreach (TreeViewItem  hier in this.curTreeViewItem.Items)
            {
                var t = hier.Header as PanelTreeViewItem;
                t.turn(true);
            }
            visualizeViaTree();
            curTreeViewItem.IsSelected = true;
            nabi.setMody(true);
        }
        /// <summary>
        /// Shows or hides the extra controls for the section just displayed. Their enabled state
        /// follows the section's exclusion. The null checks cover calls made before addToCenterDock
        /// has built the panels or while btnLoad is unset.
        /// </summary>
        protected override void afterVisualize(WpfFormsLib.classes.nabivalka.panelext.PanelLight current)
        {
            base.afterVisualize(current);
            if (btnLoad != null)
            {
                // For tags outside enableTags, the second test reads current.ParentHierar.Parent,
                // so that parent must exist.
                if (enableTags.Contains(current.TagName) || current.ParentHierar.Parent.Light.TagName == "Файл12")
                {
                    btnLoad.Visibility = Visibility.Visible;
                }
                else btnLoad.Visibility = Visibility.Collapsed;
            }
            if (dockSelect != null)
            {
                if (enableTags.Contains(current.TagName) || current.ParentHierar.Parent.Light.TagName == "Файл12")
                {
                    dockSelect.Visibility = Visibility.Visible;
                    var hh = getHierar812();
                    // The path box shows the mapped full path for the selected item's own
                    // hierarchy, or stays empty when nothing is mapped.
                    if (mapOuters.ContainsKey(hh.Light.TagName))
                    {
                        tbSelect.Text = mapOuters[hh.Light.TagName];
                    }
                    else
                    {
                        tbSelect.Text = "";
                    }
                    dockSelect.IsEnabled = !current.Excluded;
                }
                else dockSelect.Visibility = Visibility.Collapsed; 
            }
            if (dockSelect1 != null)
            {
                if (enableTags1.Contains(current.TagName))
                {
                    dockSelect1.Visibility = Visibility.Visible;
                    dockSelect1.IsEnabled = !current.Excluded;
                }
                else dockSelect1.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// When a file (not the database) is written, the НДС panel is checked. If Документ's
        /// ПоМесту attribute equals "231" and СумУплНП is excluded or has no text, an empty
        /// СумУплНП element is written so the tag still appears.
        /// </summary>
        public override void beforeLightSubPanelsWrite(PanelLight panelLight, XmlTextWriter w, bool isdb)
        {
            base.beforeLightSubPanelsWrite(panelLight, w, isdb);
            if(panelLight.TagName== "НДС" && !isdb)
            {
                var hL = this.hierarMain.getChildRazdelByXpath("Документ");
                var hh=hL.Light.getAtribValueByTagname("ПоМесту");
                if(hh== "231")
                {
                    var ssm = panelLight.getPanelOwnByTagName("СумУплНП");
                    if (ssm.Excluded || string.IsNullOrEmpty(ssm.getFullText()))
                    {
                        w.WriteStartElement("СумУплНП");
                        w.WriteEndElement();
                    }
                }
            }
        }
        /// <summary>
        /// Applies the same section test as afterVisualize, so toggling exclusion on such a section
        /// enables or disables dockSelect immediately.
        /// </summary>
        protected override void razdelExcludeChange(PanelLight current, PanelMul p)
        {
            base.razdelExcludeChange(current, p);
            if (enableTags.Contains(current.TagName)|| current.ParentHierar.Parent.Light.TagName == "Файл12")
            {
                dockSelect.IsEnabled = !current.Excluded;
            }
        }
        /// <summary>
        /// Returns the value of the Период attribute of the Документ section.
        /// </summary>
        string getPeriod()
        {
            var hL = this.hierarMain.getChildRazdelByXpath("Документ");
            var piz = hL.Light.getAtribByTagname("Период");
            return piz.Value;
        }
        /// <summary>
        /// Post-processes the written file fn by replacing every INN_STUB and KPP_STUB with values
        /// from Документ. When abn.isUl() is true it uses ИННЮЛ and КПП; otherwise it uses ИННФЛ
        /// and leaves KPP empty. The file is read and written back in code page 1251, so its
        /// encoding stays the same.
        /// </summary>
        public override void afterVisualize(string fn)
        {
            base.afterVisualize(fn);
            var hL = this.hierarMain.getChildRazdelByXpath("Документ");
            var pkpp = hL.Light.getAtribByTagname("КПП");
            var inn = "1";
            var kpp = "";
            if (abn.isUl())
            {
                inn = hL.Light.getAtribByTagname("ИННЮЛ").Value;
                kpp = pkpp.Value;
            }
            else
            {
                inn = hL.Light.getAtribByTagname("ИННФЛ").Value;
            }
            
            var tmp = System.IO.File.ReadAllText(fn, Encoding.GetEncoding(1251));
            StringBuilder sb = new StringBuilder(tmp);
            sb.Replace("INN_STUB",inn);
            sb.Replace("KPP_STUB",kpp);
            System.IO.File.WriteAllText(fn, sb.ToString(), Encoding.GetEncoding(1251));
        }
        /// <summary>
        /// Only when FormInfo.Corr is 0, two kinds of section are passed without the empty check:
        /// those whose hierarchy's parent is Файл12, and those whose hierarchy is ЖУчВыстСчФ or
        /// ЖУчПолучСчФ. Every other case goes to the base rule.
        /// </summary>
        protected override bool isPassRazdelCheckOfEmpty(PanelLight panelLight)
        {
            if (panelLight.ParentHierar != null && panelLight.ParentHierar.Parent != null
                && panelLight.ParentHierar.Parent.Light.TagName == "Файл12" && FormInfo.Corr == 0)
            {
                return true;
            }
            else if (panelLight.ParentHierar != null && (panelLight.ParentHierar.Light.TagName == "ЖУчВыстСчФ"
                || panelLight.ParentHierar.Light.TagName == "ЖУчПолучСчФ") && FormInfo.Corr == 0)
            {
                return true;
            }
            return base.isPassRazdelCheckOfEmpty(panelLight);
        }
        /// <summary>
        /// Under Пассив, КапРез is the alternative to the pair ЦелевСредства and ФондИмущИнЦФ, and
        /// each panel that becomes included is clicked. Including КапРез excludes both members of
        /// the pair. Including ЦелевСредства excludes КапРез and also includes ФондИмущИнЦФ, but
        /// only КапРез or the pair members handled first receive ClickMe. Other parents use the
        /// base tagOwn/tagAlter rule.
        /// </summary>
        protected override void excludeAnotherAtSameParent(PanelMul panelClicked, string tagOwn, string tagAlter, string tagParent)
        {
            var parentAlter = this.getParentalPanelMulByTagName(panelClicked, tagParent);
            if (parentAlter.TagName == "Пассив")
            {
                if (panelClicked.TagName == "КапРез")
                {
                    var c = parentAlter.findPanelByTagName("ЦелевСредства");
                    var f = parentAlter.findPanelByTagName("ФондИмущИнЦФ");
                    c.Excluded = !panelClicked.Excluded;
                    if (!c.Excluded) c.ClickMe();
                    f.Excluded = !panelClicked.Excluded;
                    if (!f.Excluded) f.ClickMe();
                }
                else
                {
                    var c = parentAlter.findPanelByTagName("КапРез");
                    c.Excluded = !panelClicked.Excluded;
                    if (!c.Excluded) c.ClickMe();
                    if (panelClicked.TagName == "ЦелевСредства")
                    {
                        // The partner in the pair follows the clicked panel, so ЦелевСредства and
                        // ФондИмущИнЦФ are always included or excluded together.
                        parentAlter.findPanelByTagName("ФондИмущИнЦФ").Excluded = panelClicked.Excluded;
                    }
                    else
                        parentAlter.findPanelByTagName("ЦелевСредства").Excluded = panelClicked.Excluded;
                }
            }
            else
            base.excludeAnotherAtSameParent(panelClicked, tagOwn, tagAlter, tagParent);
        }

        /// <summary>
        /// Пассив is resolved by content through includeKapResSiblings and always reports true; any
        /// other panel uses the base check.
        /// </summary>
        public override bool checkPanelAlter(PanelLight pl)
        {
            if (pl.TagName != "Пассив")
            {
                return base.checkPanelAlter(pl);
            }
            else
            {
                includeKapResSiblings(pl);
                return true;
            }
        }

        /// <summary>
        /// Of the capital section and the target-funds sections of Пассив, the filled ones stay
        /// included and the empty alternative is excluded.
        /// </summary>
        protected virtual void includeKapResSiblings(PanelLight pl)
        {
            {
                var kapRez = pl.getPanelOwnByTagName("КапРез");
                var celISp = pl.getPanelOwnByTagName("ЦелевСредства");
                var fondISp = pl.getPanelOwnByTagName("ФондИмущИнЦФ");
                var strKap = kapRez.getFullText();
                var strCel = celISp.getFullText();
                var strFond = fondISp.getFullText();

                // Worked case: if КапРез has text "100" and the other two are empty, КапРез is
                // included and both others are excluded. When both sides have text, or all three
                // are empty, neither branch runs and exclusion is left unchanged.
                if (!string.IsNullOrEmpty(strKap) && string.IsNullOrEmpty(strCel) && string.IsNullOrEmpty(strFond))
                {
                    kapRez.Excluded = false;
                    celISp.Excluded = true;
                    fondISp.Excluded = true;
                }

                if (string.IsNullOrEmpty(strKap) && (!string.IsNullOrEmpty(strCel) || !string.IsNullOrEmpty(strFond)))
                {
                    kapRez.Excluded = true;
                    celISp.Excluded = false;
                    fondISp.Excluded = false;
                }
            }
        }

        /// <summary>
        /// After an import, remembers the attachment file that the imported document names in
        /// tag's attribute (atrXpath, "@name") as the outer file of that section.
        /// </summary>
        protected void loadExtraFromImported(XmlDocument doc, string tag, string atrXpath)
        {
            var xz = doc.DocumentElement.SelectSingleNode("Документ/" + tag + "/" + atrXpath);
            if (xz != null)
            {
                // importedFromWay may hold either a folder or a file path; xmlLoadFromDoc can
                // already have cut it down to its folder. For example, D:\in\f.xml with attribute
                // a.pdf maps the tag to D:\in\a.pdf. Nothing changes when the attribute is absent.
                var dir = Directory.Exists(importedFromWay) ? importedFromWay : Path.GetDirectoryName(importedFromWay);
                mapOuters[tag] = Path.Combine(dir, xz.Value);
            }
        }


        private Button btnLoad = null;
        /// <summary>
        /// The attachment map is written as extra data only for database saves; file saves get null
        /// and carry the file name in the НаимФайлПЗ attribute instead.
        /// </summary>
        protected override Action<XmlTextWriter> getWriteExtraDataMethod()
        {
            if (this.IsDatabaseSaveLoad) return writeAttachments;
            return null;
        }
        /// <summary>
        /// Writes &lt;prils&gt; with one &lt;pril name=tag value=path/&gt; per entry, plus a
        /// &lt;pz&gt; holding the Пояснения path when that entry exists. This is the format
        /// xmlLoadFromDoc reads back.
        /// </summary>
        private void writeAttachments(XmlTextWriter w)
        {
            w.WriteStartElement("prils");
            foreach(var kvp in mapOuters)
            {
                w.WriteStartElement("pril");
                w.WriteAttributeString("name", kvp.Key);
                w.WriteAttributeString("value", kvp.Value);
                w.WriteEndElement();

            }
            w.WriteEndElement();
            if (mapOuters.TryGetValue("Пояснения", out var pz))
            {
                w.WriteStartElement("pz");
                w.WriteString(pz);
                w.WriteEndElement();
            }
        }
        public override void xmlLoadFromDoc(XmlDocument doc)
        {
            base.xmlLoadFromDoc(doc);
            // The pz element is read first and the prils list second, so a Пояснения entry present
            // in both ends up with the prils value. Entries already in mapOuters that the document
            // does not mention are kept.
            if (this.IsDatabaseSaveLoad)
            {
                var xp = doc.DocumentElement.SelectSingleNode("pz");
                if (xp != null)
                {                    
                    var tag = "Пояснения";
                    if (mapOuters.ContainsKey(tag)) mapOuters[tag] = xp.InnerText; else mapOuters.Add(tag, xp.InnerText);
                }
                foreach (XmlNode pril in doc.DocumentElement.SelectNodes("prils/pril"))
                    mapOuters[pril.Attributes["name"].Value] = pril.Attributes["value"].Value;
            }
            if (!this.IsDatabaseSaveLoad)
            {
                var puasn = getRazdelByAbsoluteTag("Пояснения");
                // For a file import, the Пояснения section's tree item is switched on when the
                // section has text.
                if (puasn != null && !string.IsNullOrEmpty(puasn.getFullText(false)))
                {
                    var pnl = (puasn.ParentHierar.ParentTreeViewItem.Header as PanelTreeViewItem);
                    pnl.setExclude(false);
                }
                var xz = doc.DocumentElement.SelectSingleNode("Документ/Пояснения/@НаимФайлПЗ");
                if (xz != null)
                {
                    var tag = "Пояснения";
                    // importedFromWay is cut back to the text before its last backslash, and the
                    // field keeps the shortened value; for example, D:\in\f.xml becomes D:\in. The
                    // attachment name is then joined to that folder.
                    var ind = this.importedFromWay.LastIndexOf("\\");
                    importedFromWay = importedFromWay.Substring(0, ind);
                    if (mapOuters.ContainsKey(tag)) mapOuters[tag] = System.IO.Path.Combine(this.importedFromWay, xz.Value); else mapOuters.Add(tag, System.IO.Path.Combine(this.importedFromWay, xz.Value));
                }
            }
        }
        /// <summary>
        /// For the Файл sheet, the first Документ/Пояснения panel, if any, is marked AutoActive
        /// after the base pass.
        /// </summary>
        protected override void runThruPanelsManual(PanelLight spravka, int vkladkaIndex)
        {
            base.runThruPanelsManual(spravka, vkladkaIndex);
            if (spravka.TagName == "Файл")
            {
                var g = spravka.getPanelsByXPathFull("Документ/Пояснения");
                if (g.Count > 0) g[0].AutoActive = true;
            }
        }
        /// <summary>
        /// Returns false for Пояснения, so its uneditable attributes are not ignored; every other
        /// tag uses the base rule.
        /// </summary>
        protected override bool isIgnoreUneditableAtribs(PanelLight panelLight)
        {
            if(panelLight.TagName == "Пояснения")
            {
                return false;
            }
            return base.isIgnoreUneditableAtribs(panelLight);
        }
        /// <summary>
        /// Maps a section tag to the row element name that kill_btnLoad_Click appends to its XPath
        /// when importing rows for that section.
        /// </summary>
        Dictionary<string, string> mapStra = new Dictionary<string, string>() { { "Пояснения","КнПокСтр"},
            { "КнигаПокупДЛ","КнПокДЛСтр"}, { "КнигаПрод","КнПродСтр"},
            { "КнигаПродДЛ","КнПродДЛСтр"}, { "ЖУчВыстСчФ","ЖУчВыстСчФСтр"},
            { "ЖУчПолучСчФ","ЖУчПолучСчФСтр"} };


    }
}
