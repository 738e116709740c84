/*
 * Hierarchical form that attaches outside PDF files to the Пояснения and АудитЗакл sections and to
 * sections under Файл12, and checks the Пассив totals by hand. The user picks a file in a strip
 * built by addToCenterDock, and mapOuters keeps its path per section tag. On upload to a file,
 * each included attachment is copied beside the output under a generated name; missing sources go
 * into badOuters and afterUpload reports them. afterVisualize(string) fills the INN and KPP
 * placeholders of the written file. In database save and load, the paths travel as extra XML.
 */
using CommonLib;
using CommonLib.util;
using CommonWpfLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using WpfFormsLib;
using WpfFormsLib.classes;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.classes.nabivalka.panelext;
using WpfFormsLib.forms;

namespace QuaroNia.forms.fns.Buhotch
{
    public class NoBuhotch508 : proc2018_hierar
    {
        /// <summary>
        /// Maps a section tag to the full path of its attached file. It is filled by the file
        /// dialog or by xmlLoadFromDoc, and the clear button empties it per section. A key here
        /// makes isNeedPassRazdel answer true for that section's panels and makes beforeUploadExt
        /// copy the file.
        /// </summary>
        Dictionary<string, string> mapOuters = new Dictionary<string, string>();
        Dictionary<string, string> mapOutTags = new Dictionary<string, string>()

        {
            {RAZD_POJASN,RAZD_POJASN},
            {RAZD_AUDIT,RAZD_AUDIT},
        };

        /// <summary>
        /// Source paths not found on disk during the last upload: beforeUpload clears it,
        /// writeRazdelOtherWay1 and writeRazdelOtherWay2 fill it, and afterUpload reports it.
        /// </summary>
        List<string> badOuters = new List<string>();
        
        /// <summary>
        /// Sections on which the file-selection strip is shown; sections whose grandparent
        /// hierarchy is Файл12 get the strip too.
        /// </summary>
        List<string> enableTags = new List<string>(new string[] {
            RAZD_POJASN,
            RAZD_AUDIT
        });

        /// <summary>
        /// Pages on which the second strip, with the note about detailed indicators, is shown.
        /// </summary>
        List<string> enableTags1 = new List<string>(new string[] {
            "Актив1",
            "Пассив1",
            "ФинРез1",
            "ЦелИсп1",
            "ОтчетИзмКап1",
            "ДвижениеДен1",
        });

        /// <summary>
        /// Tags of the attributes that hold the attached file's name: НаимФайлПЗ for Пояснения and
        /// НаимФайлАЗ for АудитЗакл.
        /// </summary>
        const string NAIM_PZ = "НаимФайлПЗ";
        const string NAIM_AZ = "НаимФайлАЗ";
        const string RAZD_POJASN = "Пояснения";
        const string RAZD_AUDIT = "АудитЗакл";

        /// <summary>
        /// Runs the base manual control, then the Пассив total check for each of the three columns
        /// СумОтч, СумПрдщ and СумПрдшв.
        /// </summary>
        protected override void controlManual(List<PanelError> res)
        {
            base.controlManual(res);
            check1400(res, "СумОтч");
            check1400(res, "СумПрдщ");
            check1400(res, "СумПрдшв");
        }
        /// <summary>
        /// Compares the Пассив total in column grafa with КапРез (or ЦелевФин) plus ДолгосрОбяз
        /// plus КраткосрОбяз. The four sub-panels must exist, and empty values count as 0.
        /// </summary>
        void check1400(List<PanelError> a, string grafa)
        {
            double prev = 0;
            var paktiv = getRazdelByAbsoluteTag("Пассив");
            var paktiv1 = paktiv.getPanelOwnByTagName("КапРез");
            var paktiv2 = paktiv.getPanelOwnByTagName("ЦелевФин");
            var paktiv3 = paktiv.getPanelOwnByTagName("ДолгосрОбяз");
            var paktiv4 = paktiv.getPanelOwnByTagName("КраткосрОбяз");
            var pitog = paktiv.getAtribByTagname(grafa);

            // Only one of КапРез and ЦелевФин enters the sum; ЦелевФин is taken only when КапРез
            // is excluded.
            if (!paktiv1.Excluded)
            {
                prev = FormProcGeneric.getDoubleOrZero(paktiv1.getAtribValueByTagname(grafa));
            }
            else
            {
                prev = FormProcGeneric.getDoubleOrZero(paktiv2.getAtribValueByTagname(grafa));
            }

            double part3 = FormProcGeneric.getDoubleOrZero(paktiv3.getAtribValueByTagname(grafa));
            double part4 = FormProcGeneric.getDoubleOrZero(paktiv4.getAtribValueByTagname(grafa));
            double ipog = FormProcGeneric.getDoubleOrZero(paktiv.getAtribValueByTagname(grafa));
            double itog = prev + part3 + part4;
            // Both sides are cut toward zero to whole numbers before comparing: 100.7 + 50 + 30 =
            // 180.7 becomes 180, which matches a total of 180.9, also cut to 180.
            long ittt = (long)itog;
            
            if (ittt != (long)ipog)
            {
                addErrorHierarObjects(a, paktiv, pitog, "должно быть равно стр. 1300 + 1400 + 1500 по соответствующим столбцам");
                // The error just added is taken as the last item of a and given the type ERROR.
                PanelError pp = a.Last();
                pp.ErrType = ErrorType.ERROR;
            }
        }
        /// <summary>
        /// Builds two strips above the page, both collapsed until afterVisualize shows them.
        /// dockSelect holds a note, the Выбрать and Очистить buttons and the read-only path box;
        /// dockSelect1 holds only a note.
        /// </summary>
        protected override void addToCenterDock(DockPanel docCenter)
        {
            base.addToCenterDock(docCenter);

            dockSelect = new DockPanel();
            dockSelect1 = new DockPanel();
            Button btnSelect = new Button()
            {
                Content = "Выбрать..."
            };
            btnSelect.Click += selectOuterPril_Click;
            tbSelect = new TextBox();
            tbSelect.IsReadOnly = true;

            Button btnSelectClear = new Button()
            {
                Content = "Очистить"
            };
            // Clearing works on the section of the selected tree item: its mapOuters entry and
            // both file-name attributes are emptied, and the form is marked modified.
            btnSelectClear.Click += (se, ev) =>
            {
                tbSelect.Text = "";
                var hierar = getHierar812();
                mapOuters.Remove(hierar.Light.TagName);
                clearFilename(hierar.Light, NAIM_PZ);
                clearFilename(hierar.Light, NAIM_AZ);
                nabi.setMody(true);
            };

            DockPanel bl = getWarnBlock();
            DockPanel bl1 = getWarnBlock1();
            // The note is docked on top and the button panel docks left; the path box, added last,
            // fills the rest of the row.
            DockPanel.SetDock(bl, Dock.Top);
            dockSelect.Children.Add(bl);
            dockSelect1.Children.Add(bl1);

            

            WrapPanel wrapPan = new WrapPanel();
            DockPanel.SetDock(wrapPan, Dock.Left);
            wrapPan.Children.Add(btnSelect);
            wrapPan.Children.Add(btnSelectClear);

            

            dockSelect.Children.Add(wrapPan);
            dockSelect.Children.Add(tbSelect);

            WrapPanel wrapPan1 = new WrapPanel();
            DockPanel.SetDock(wrapPan1, Dock.Left);

            

            dockSelect1.Children.Add(wrapPan1);

            DockPanel.SetDock(dockSelect, Dock.Top);
            dockSelect.Visibility = Visibility.Collapsed;
            docCenter.Children.Add(dockSelect);

            DockPanel.SetDock(dockSelect1, Dock.Top);
            dockSelect1.Visibility = Visibility.Collapsed;
            docCenter.Children.Add(dockSelect1);
        }
        DockPanel dockSelect;
        DockPanel dockSelect1;
        TextBox tbSelect;
        /// <summary>
        /// Note with an info icon saying that a prepared attachment file can be chosen with the
        /// Выбрать button.
        /// </summary>
        DockPanel getWarnBlock()
        {
            TextBlock tbRazdelWarn = new TextBlock()
            {
                Text = "Если Вы предварительно подготовили файл приложения," +
                "просто укажите путь к нему через кнопку 'Выбрать'"
            };
            tbRazdelWarn.TextWrapping = TextWrapping.Wrap;
            tbRazdelWarn.Margin = new Thickness(0, 2, 2, 2);
            tbRazdelWarn.Foreground = Brushes.Maroon;
            tbRazdelWarn.FontSize = 12;
            tbRazdelWarn.FontWeight = FontWeights.Bold;
            tbRazdelWarn.VerticalAlignment = VerticalAlignment.Center;


            Image image = PanelNabivalka.getImagePng("documentinfo");
            image.Width = 32;
            image.Height = 32;

            image.Margin = new Thickness(3);

            DockPanel grdRazdelWarn = new DockPanel();            
            grdRazdelWarn.Children.Add(image);
            grdRazdelWarn.Children.Add(tbRazdelWarn);
            return grdRazdelWarn;
        }

        /// <summary>
        /// Same layout as getWarnBlock, with a note that the page's data come with details of
        /// separate indicators.
        /// </summary>
        DockPanel getWarnBlock1()
        {
            TextBlock tbRazdelWarn = new TextBlock()
            {
                Text = "Данные на листе представлены вместе с детализацией отдельных показателей"
            };
            tbRazdelWarn.TextWrapping = TextWrapping.Wrap;
            tbRazdelWarn.Margin = new Thickness(0, 2, 2, 2);
            tbRazdelWarn.Foreground = Brushes.Maroon;
            tbRazdelWarn.FontSize = 12;
            tbRazdelWarn.FontWeight = FontWeights.Bold;
            tbRazdelWarn.VerticalAlignment = VerticalAlignment.Center;


            Image image = PanelNabivalka.getImagePng("documentinfo");
            image.Width = 32;
            image.Height = 32;

            image.Margin = new Thickness(3);

            DockPanel grdRazdelWarn = new DockPanel();
            grdRazdelWarn.Children.Add(image);
            grdRazdelWarn.Children.Add(tbRazdelWarn);
            return grdRazdelWarn;
        }

        /// <summary>
        /// Hierarchy of the selected tree item; curTreeViewItem's header must be a
        /// PanelTreeViewItem.
        /// </summary>
        PanelHierar getHierar812()
        {
            var tn = (curTreeViewItem.Header as PanelTreeViewItem);
            return tn.Hierar;
        }
        /// <summary>
        /// Climbs from hh through Parent to the first hierarchy with a non-blank ExtraPrefix, or
        /// returns null if none has one; hh may itself be null.
        /// </summary>
        PanelHierar getHierar812(PanelHierar hh)
        {            
            var hh1 = hh;
            while (hh1 != null && string.IsNullOrWhiteSpace(hh1.ExtraPrefix))
            {
                hh1 = hh1.Parent;
            }
            return hh1;
        }

        /// <summary>
        /// Clears the attribute nm on lt and the text box with that tag on the page currently
        /// shown.
        /// </summary>
        void clearFilename(PanelLight lt,string nm)
        {
            lt.setAtrValueByTag(nm, "");

            var p = getCurrentPanelMul();
            p.setValueToTextBoxByTagName(nm, "");
        }
        /// <summary>
        /// Stores only the file name, without its directory, in НаимФайлПЗ of lt and in the shown
        /// page's box; setFilename1 does the same for НаимФайлАЗ.
        /// </summary>
        void setFilename(string fnfull, PanelLight lt)
        {
            string fn = Path.GetFileName(fnfull);
            lt.setAtrValueByTag(NAIM_PZ, fn);
            var p = getCurrentPanelMul();
            p.setValueToTextBoxByTagName(NAIM_PZ, fn);
        }
        void setFilename1(string fnfull, PanelLight lt)
        {
            string fn = Path.GetFileName(fnfull);
            lt.setAtrValueByTag(NAIM_AZ, fn);
            var p = getCurrentPanelMul();
            p.setValueToTextBoxByTagName(NAIM_AZ, fn);
        }

        /// <summary>
        /// Opens a PDF picker filtered by the current hierarchy's ExtraPrefix, so a prefix P gives
        /// the filter P*.pdf|P*.pdf, with label and pattern alike. On OK the path is shown and both
        /// file-name attributes get its file name, whichever section is current. mapOuters then
        /// gets or replaces the entry for the section's tag, and the form is marked modified.
        /// </summary>
        void selectOuterPril_Click(object sender, RoutedEventArgs e)
        {
            var hierar = getHierar812();
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            string sfilter= hierar.ExtraPrefix + "*.pdf";
            dlg.Filter = sfilter + "|" + sfilter;
            if (dlg.ShowDialog() == true)
            {
                tbSelect.Text = dlg.FileName;
                setFilename(dlg.FileName, hierar.Light);
                setFilename1(dlg.FileName, hierar.Light);
                tbSelect.ToolTip = dlg.FileName;
                string tagname = hierar.Light.TagName;
                if (mapOuters.ContainsKey(tagname))
                    mapOuters[tagname] = dlg.FileName;
                else
                    mapOuters.Add(tagname, dlg.FileName);
                nabi.setMody(true);
            }
        }
        public override void createRes1(Stream targetStream, bool isPreview)
        {
            base.createRes1(targetStream, isPreview);
        }
        /// <summary>
        /// Answers true when the nearest ancestor hierarchy with an ExtraPrefix has an attachment
        /// in mapOuters; otherwise the base decides.
        /// </summary>
        protected override bool isNeedPassRazdel(PanelLight panelLight)
        {
            var hh = getHierar812(panelLight.ParentHierar);
            if (hh != null && mapOuters.ContainsKey(hh.Light.TagName))
            {
                return true;                
            }
            return base.isNeedPassRazdel(panelLight);
        }
        /// <summary>
        /// Each upload starts with an empty list of missing attachments.
        /// </summary>
        public override void beforeUpload()
        {
            base.beforeUpload();
            badOuters.Clear();
        }
        /// <summary>
        /// Only for uploads to a file, not for database saves: each attachment section that is not
        /// excluded gets its file copied into the directory of the output file full. Both sections
        /// must exist in the form.
        /// </summary>
        public override void beforeUploadExt(string full)
        {
            base.beforeUploadExt(full);            
            if (!IsDatabaseSaveLoad)
            {
                PanelLight ltPoj = getRazdelByAbsoluteTag(RAZD_POJASN);
                if(!ltPoj.Excluded)
                {
                    string dir = Path.GetDirectoryName(full);
                    writeRazdelOtherWay1(ltPoj, dir,full);
                }

                PanelLight ltAud = getRazdelByAbsoluteTag(RAZD_AUDIT);
                if (!ltAud.Excluded)
                {
                    string dir = Path.GetDirectoryName(full);
                    writeRazdelOtherWay2(ltAud, dir, full);
                }

            }
        }
        /// <summary>
        /// Reports missing attachments: one path gets a singular message and several are listed one
        /// per line; nothing is shown when all were found.
        /// </summary>
        public override void afterUpload(string full)
        {
            base.afterUpload(full);
            if(badOuters.Count>0)
            {
                if(badOuters.Count==1)
                {
                    string mm = "Прикрепленный файл приложения не был выгружен (не найден на диске):\r\n"+badOuters[0];
                    engineLib.tell(mm);
                }
                else
                {
                    string mm = "Следующие прикрепленные файлы приложения не были выгружены (не найдены на диске):\r\n"+
                        string.Join("\r\n",badOuters);
                    engineLib.tell(mm);
                }
            }
        }

        /// <summary>
        /// Gives the Пояснения attachment a name built from the output file's name and copies it
        /// into dir.
        /// </summary>
        void writeRazdelOtherWay1(PanelLight lt, string dir,string full)
        {
            if (mapOuters.ContainsKey(lt.TagName))
            {
                string src = mapOuters[lt.TagName];
                string ext = Path.GetExtension(src);
                string name = Path.GetFileNameWithoutExtension(full);
                // The output name is split on '_' and needs at least seven parts: A_B_C_D_E_F_G
                // gives NO_BUHPZ_C_D_E_G_F_ followed by a new GUID as 32 hex digits and the
                // source's extension, so the last two kept parts swap places.
                string[] parts = name.Split('_');

                string anameSource = $"NO_BUHPZ_{parts[2]}_{parts[3]}_{parts[4]}_{parts[6]}_{parts[5]}_{Guid.NewGuid().ToString("N")}"+ext;
                string target = Path.Combine(dir,anameSource);

                // The generated name goes into НаимФайлПЗ even when the source is missing; the
                // text box changes only when the shown page is this section.
                lt.setAtrValueByTag(NAIM_PZ, anameSource);
                var p = getCurrentPanelMul();
                if (p.TagName == lt.TagName) p.setValueToTextBoxByTagName(NAIM_PZ, anameSource);

                // Paths are compared without regard to case; when the source already is the
                // target, nothing is copied and only its presence is checked.
                if (src.ToLower() ==  target.ToLower())
                {
                    if(!File.Exists(src))
                    {
                        badOuters.Add(src);
                    }
                }
                else
                {
                    if (File.Exists(src))
                    {
                        // An existing file with the target name is overwritten.
                        File.Copy(src, target,true);                        
                    }
                    else
                    {
                        badOuters.Add(src);
                    }
                }
            }
        }
        /// <summary>
        /// Same steps as writeRazdelOtherWay1, for АудитЗакл, with the prefix NO_BUHAZ and the
        /// attribute НаимФайлАЗ.
        /// </summary>
        void writeRazdelOtherWay2(PanelLight lt, string dir, string full)
        {
            if (mapOuters.ContainsKey(lt.TagName))
            {
                string src = mapOuters[lt.TagName];
                string ext = Path.GetExtension(src);
                string name = Path.GetFileNameWithoutExtension(full);
                string[] parts = name.Split('_');

                string anameSource = $"NO_BUHAZ_{parts[2]}_{parts[3]}_{parts[4]}_{parts[6]}_{parts[5]}_{Guid.NewGuid().ToString("N")}"+ ext;
                string target = Path.Combine(dir, anameSource);

                lt.setAtrValueByTag(NAIM_AZ, anameSource);
                var p = getCurrentPanelMul();
                if (p.TagName == lt.TagName) p.setValueToTextBoxByTagName(NAIM_AZ, anameSource);


                if (src.ToLower() ==target.ToLower() )
                {
                    if (!File.Exists(src))
                    {
                        badOuters.Add(src);
                    }
                }
                else
                {
                    if (File.Exists(src))
                    {
                        File.Copy(src, target, true);
                    }
                    else
                    {
                        badOuters.Add(src);
                    }
                }
            }
        }

        void addErrOfRazdel(List<PanelError> res, PanelHierar h, string txt)
        {
            PanelError err = new PanelError();
            err.Text = txt;
            err.RazdelName = h.DisplayName;
            err.TreeViewItem = h.ParentTreeViewItem;
            res.Add(err);
        }

        PanelHierar getHierarByPril(string s)
        {
            PanelHierar hi = hierarMain.getChildRazdelByXpath("Документ\\НДС\\"+ s);
            PanelHierar hi1;
            if (s == "Файл12")
            {
                hi1 = hi.listChildHierarhs[0];
            }
            else
                hi1 = hi.listChildHierarhs[0].listChildHierarhs[0];
            return hi1;
        }

        void addErr(List<PanelError> res, string txt, PanelHierar h, object pa)
        {
            PanelError err = new PanelError();
            err.RazdelName = h.DisplayName;
            err.TreeViewItem = h.ParentTreeViewItem;
            err.addObjects(pa, txt);
            res.Add(err);
        }
        protected override string getTooltipForSortButton()
        {
            return "Сортирует дочерние разделы по порядковому номеру";
        }
        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!engineLib.ask("Загрузка из внешнего файла приложения удалит все приложения в текущем разделе. Хотите продолжить?"))
                    return;

                PanelTreeViewItem ppp = curTreeViewItem.Header as PanelTreeViewItem;
                var hh = ppp.Hierar.Parent;
                while (string.IsNullOrWhiteSpace(hh.ExtraPrefix))
                {
                    hh = hh.Parent;
                }


                #region Remove All if have another
                
                if(curTreeViewItem.Items.Count>0)
                {
                    while(curTreeViewItem.Items.Count>0)
                    {
                        TreeViewItem tv01 = curTreeViewItem.Items[0] as TreeViewItem;
                        PanelTreeViewItem ppp01 = tv01.Header as PanelTreeViewItem;
                        ppp01.Hierar.Parent.listChildHierarhs.Remove(ppp01.Hierar);
                        curTreeViewItem.Items.Remove(tv01);
                    }
                }

                #endregion

                var fi = FormInfo;
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.Filter = hh.ExtraPrefix + "*.xml" + "|" + hh.ExtraPrefix + "*.xml";

                string initialDir = fi.Proc.Dir.getInitialDirToLoad();
                if (string.IsNullOrWhiteSpace(initialDir))
                    initialDir = fi.Proc.Dir.getPathToSave();

                if (!string.IsNullOrWhiteSpace(initialDir))
                {
                    if (!Directory.Exists(initialDir)) initialDir = fi.Proc.Dir.getPathToSave();
                    dlg.InitialDirectory = initialDir;
                }

                string fn;
                if (dlg.ShowDialog() == true)
                {
                    fn = dlg.FileName;
                    importedFromWay = fn;
                    fi.Proc.Dir.setPathForImport(Path.GetDirectoryName(dlg.FileName));
                    ((SettHelper)engineLib.settHelper).save();
                }
                else return;


                XmlDocument doc = new XmlDocument();
                try
                {
                    using (Stream stream = engineLib.getStreamFromFile(fn))
                    {
                        doc.Load(stream);
                        stream.Close();
                    }
                }
                catch (Exception ex)
                {
                    engineLib.runEx(ex);
                    return;
                }

                string xpath;

                if (ppp.Hierar.Parent.Light.TagName == "Файл12")
                {                    
                    xpath = "Документ/ВыстСчФ_173.5";
                }
                else
                {                    
                    string stra = mapStra[ppp.Hierar.Light.TagName];

                    xpath = $"Документ/{ppp.Hierar.Light.TagName}/{stra}";
                }

                
                
                var nn= doc.DocumentElement.SelectNodes(xpath);
                foreach(XmlNode nn1 in nn)
                {
                    PanelLight p23 = new PanelLight(this);                    
                    var nodeElem = ppp.Hierar.getNodeElem();
                    var ne1 = nodeElem.SelectSingleNode("elem");
                    PanelHierar h = createHierarhFromElemNode(ne1, null, null);
                    h.Light.loadFromNode(nn1);

                    h.Light.Excluded = false;
                    TreeViewItem trv = getTreeViewItemFromHierar(h);                  
                    curTreeViewItem.Items.Add(trv);
                    ppp.Hierar.addChildHier(h);
                }

                XmlNode nJob = doc.DocumentElement.SelectSingleNode("Документ");

                string pr = "";

                foreach(XmlAttribute att in nJob.Attributes)
                {
                    if(att.Name.StartsWith("ПризнСвед"))
                    {   
                        pr = att.Value;
                        break;
                    }
                }

                ppp.turn(true);

                getCurrentPanelMul().Excluded = false;
                curTreeViewItem.IsExpanded = true;

                var tgAtr = ppp.Hierar.Light.getAtribByTagnameStart("ПризнСвед");
                if (tgAtr != null)
                    tgAtr.Value = pr;


                visualizeViaTree();
                nabi.setMody(true);
            }
            catch(Exception ex)
            {
                engineLib.runEx(ex);
            }
        }

        private void btnLoad_Click1(object sender, RoutedEventArgs e)
        {
            PanelTreeViewItem ppp = curTreeViewItem.Header as PanelTreeViewItem;
            var hh = ppp.Hierar.Parent;
            while (string.IsNullOrWhiteSpace(hh.ExtraPrefix))
            {
                hh = hh.Parent;
            }


            #region Remove All if have another

            if (curTreeViewItem.Items.Count > 1)
            {
                while (curTreeViewItem.Items.Count > 1)
                {
                    TreeViewItem tv01 = curTreeViewItem.Items[0] as TreeViewItem;
                    PanelTreeViewItem ppp01 = tv01.Header as PanelTreeViewItem;
                    ppp01.Hierar.Parent.listChildHierarhs.Remove(ppp01.Hierar);
                    curTreeViewItem.Items.Remove(tv01);
                }
            }
            #endregion

            var fi = FormInfo;
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = hh.ExtraPrefix + "*.xml" + "|" + hh.ExtraPrefix + "*.xml";
            string initialDir = fi.Proc.Dir.getInitialDirToLoad();
            if (string.IsNullOrWhiteSpace(initialDir))
                initialDir = fi.Proc.Dir.getPathToSave();

            if (!string.IsNullOrWhiteSpace(initialDir))
            {
                if (!Directory.Exists(initialDir)) initialDir = fi.Proc.Dir.getPathToSave();
                dlg.InitialDirectory = initialDir;
            }

            string fn;
            if (dlg.ShowDialog() == true)
            {
                fn = dlg.FileName;
                importedFromWay = fn;
                fi.Proc.Dir.setPathForImport(Path.GetDirectoryName(dlg.FileName));
                ((SettHelper)engineLib.settHelper).save();
                
            }
            else return;

            XmlDocument doc = new XmlDocument();
            try
            {
                using (Stream stream = engineLib.getStreamFromFile(fn))
                {
                    doc.Load(stream);
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                engineLib.runEx(ex);
                return;
            }

            base.xmlLoadFromDoc(doc);

            curTreeViewItem = ppp.Hierar.ParentTreeViewItem;
            ppp.Hierar.Light.Excluded = false;

            
            getCurrentPanelMul().Excluded = false;
            curTreeViewItem.IsExpanded = true;

            foreach(TreeViewItem tr1 in curTreeViewItem.Items)
            {
                PanelTreeViewItem p19 = tr1.Header as PanelTreeViewItem;
                p19.turn(true);
            }
            visualizeViaTree();
            curTreeViewItem.IsSelected = true;
            nabi.setMody(true);
        }

        /// <summary>
        /// Shows the selection strip on attachment sections and on sections whose grandparent is
        /// Файл12, and fills its path box from mapOuters for the selected item's section.
        /// current.ParentHierar and its Parent must not be null.
        /// </summary>
        protected override void afterVisualize(PanelLight current)
        {
            base.afterVisualize(current);
            
            if (btnLoad != null)
            {
                if (enableTags.Contains(current.TagName)
                    ||
                    current.ParentHierar.Parent.Light.TagName == "Файл12")
                    btnLoad.Visibility = Visibility.Visible;
                else
                    btnLoad.Visibility = Visibility.Collapsed;
            }

            if(dockSelect!=null)
            {
                if (enableTags.Contains(current.TagName)
                    ||
                    current.ParentHierar.Parent.Light.TagName == "Файл12")
                {
                    dockSelect.Visibility = Visibility.Visible;
                    var hhh = getHierar812();
                    if (mapOuters.ContainsKey(hhh.Light.TagName))
                    {
                        tbSelect.Text = mapOuters[hhh.Light.TagName];
                    }
                    else
                    {
                        tbSelect.Text = "";
                    }
                    // The strip can be used only while the section is included.
                    dockSelect.IsEnabled = !current.Excluded;
                }
                else
                    dockSelect.Visibility = Visibility.Collapsed;
            }

            // The note strip follows enableTags1 and is likewise disabled while the page is
            // excluded.
            if (dockSelect1 != null)
            {
                if (enableTags1.Contains(current.TagName))
                {
                    dockSelect1.Visibility = Visibility.Visible;
                    dockSelect1.IsEnabled = !current.Excluded;
                }
                else
                    dockSelect1.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Runs only when writing a file, not a database record. If the Документ section's ПоМесту
        /// is 231 and the СумУплНП sub-panel of НДС is excluded or has no text, an empty СумУплНП
        /// element is written, so the element is still present.
        /// </summary>
        public override void beforeLightSubPanelsWrite(PanelLight panelLight, XmlTextWriter w,bool isdb)
        {
            base.beforeLightSubPanelsWrite(panelLight, w, isdb);


            if (panelLight.TagName == "НДС" && !isdb)
            {
                var h = hierarMain.getChildRazdelByXpath("Документ");
                string pomestu = h.Light.getAtribValueByTagname("ПоМесту");
                if (pomestu == "231")
                {
                    var a = panelLight.getPanelOwnByTagName("СумУплНП");
                    if (a.Excluded || string.IsNullOrEmpty(a.getFullText()))
                    {
                        w.WriteStartElement("СумУплНП");
                        w.WriteEndElement();
                    }

                }
            }
        }

        /// <summary>
        /// Keeps the selection strip's enabled state in step when a section that has the strip is
        /// included or excluded, using the same test as afterVisualize.
        /// </summary>
        protected override void razdelExcludeChange(PanelLight current, PanelMul p)
        {
            base.razdelExcludeChange(current, p);
            if (enableTags.Contains(current.TagName)
                ||
                current.ParentHierar.Parent.Light.TagName == "Файл12")
            {
                dockSelect.IsEnabled = !current.Excluded;
                
            }
        }
        string getPeriod()
        {
            var h = hierarMain.getChildRazdelByXpath("Документ");
            var atr = h.Light.getAtribByTagname("Период");
            string period = atr.Value;
            return period;
        }
        /// <summary>
        /// Rewrites the written file fn in code page 1251, replacing every INN_STUB and KPP_STUB
        /// with values from the Документ section. When abn.isUl() is true these are ИННЮЛ and КПП;
        /// otherwise ИННФЛ and an empty KPP.
        /// </summary>
        public override void afterVisualize(string fn)
        {
            base.afterVisualize(fn);

            var h = hierarMain.getChildRazdelByXpath("Документ");
            var atrKpp = h.Light.getAtribByTagname("КПП");

            string inn = "1";
            string kpp = "";

            if (abn.isUl())
            {
                inn = h.Light.getAtribByTagname("ИННЮЛ").Value;
                kpp = atrKpp.Value;
            }
            else
            {
                inn = h.Light.getAtribByTagname("ИННФЛ").Value;
            }

            string txt = File.ReadAllText(fn, System.Text.Encoding.GetEncoding(1251));
            var sb = new System.Text.StringBuilder(txt);
            sb.Replace("INN_STUB", inn);
            sb.Replace("KPP_STUB", kpp);

            File.WriteAllText(fn, sb.ToString(), System.Text.Encoding.GetEncoding(1251));                   
        }
        

        /// <summary>
        /// When FormInfo.Corr is 0, sections whose grandparent is Файл12 and sections directly
        /// under ЖУчВыстСчФ or ЖУчПолучСчФ answer true without asking the base; all other cases go
        /// to the base.
        /// </summary>
        protected override bool isPassRazdelCheckOfEmpty(PanelLight panelLight)
        {
            if (panelLight.ParentHierar != null &&
                panelLight.ParentHierar.Parent != null &&
                panelLight.ParentHierar.Parent.Light.TagName== "Файл12" &&
                FormInfo.Corr==0                                
                )
            {
                return true;
            }

            if(panelLight.ParentHierar != null &&
                (
                    panelLight.ParentHierar.Light.TagName== "ЖУчВыстСчФ"
                    ||
                    panelLight.ParentHierar.Light.TagName=="ЖУчПолучСчФ"
                ) 
                && 
                FormInfo.Corr==0
              )
            {
                return true;
            }


            return base.isPassRazdelCheckOfEmpty(panelLight);
        }

        /// <summary>
        /// Attachment paths are stored as extra data only for database saves; for file uploads no
        /// extra writer is given.
        /// </summary>
        protected override Action<XmlTextWriter> getWriteExtraDataMethod()
        {
            if (IsDatabaseSaveLoad)
                return writeAttachments;
            return null;
        }

        /// <summary>
        /// Writes a prils element holding one pril per mapOuters entry (name is the section tag,
        /// value the path). Then it writes a Пояснения and an АудитЗакл element holding the path
        /// when that entry exists. xmlLoadFromDoc reads back only these two elements.
        /// </summary>
        void writeAttachments(XmlTextWriter w)
        {            
            w.WriteStartElement("prils");
            foreach(var pair in mapOuters)
            {
                w.WriteStartElement("pril");
                w.WriteAttributeString("name", pair.Key);
                w.WriteAttributeString("value", pair.Value);
                w.WriteEndElement();
            }
            w.WriteEndElement();
            if (mapOuters.ContainsKey(RAZD_POJASN))
            {
                w.WriteStartElement(RAZD_POJASN);
                w.WriteString(mapOuters[RAZD_POJASN]);
                w.WriteEndElement();
            }

            if (mapOuters.ContainsKey(RAZD_AUDIT))
            {
                w.WriteStartElement(RAZD_AUDIT);
                w.WriteString(mapOuters[RAZD_AUDIT]);
                w.WriteEndElement();
            }
        }

        public override void xmlLoadFromDoc(XmlDocument doc)
        {
            base.xmlLoadFromDoc(doc);

            // On a database load the paths come back from the root's Пояснения and АудитЗакл
            // elements, adding or replacing the map entries.
            if (IsDatabaseSaveLoad)
            {
                var nn = doc.DocumentElement.SelectSingleNode(RAZD_POJASN);
                if(nn!=null)
                {
                    string tg = RAZD_POJASN;
                    if (mapOuters.ContainsKey(tg))
                        mapOuters[tg] = nn.InnerText;
                    else
                        mapOuters.Add(tg, nn.InnerText);
                }

                var nn1 = doc.DocumentElement.SelectSingleNode(RAZD_AUDIT);
                if (nn1 != null)
                {
                    string tg = RAZD_AUDIT;
                    if (mapOuters.ContainsKey(tg))
                        mapOuters[tg] = nn1.InnerText;
                    else
                        mapOuters.Add(tg, nn1.InnerText);
                }
            }

            // On a file import, an attachment section that has any text gets its tree item
            // included. A file name in its НаимФайлПЗ or НаимФайлАЗ attribute is then looked up in
            // the directory of the imported file.
            if (!IsDatabaseSaveLoad)
            {
                var pLt = getRazdelByAbsoluteTag(RAZD_POJASN);
                if(pLt!=null && !string.IsNullOrEmpty(pLt.getFullText(false)))
                {
                    var tn = pLt.ParentHierar.ParentTreeViewItem.Header as PanelTreeViewItem;
                    tn.setExclude(false);
                }
                var nn = doc.DocumentElement.SelectSingleNode($"Документ/{RAZD_POJASN}/@{NAIM_PZ}");
                if(nn!=null)
                {
                    string tg = RAZD_POJASN;
                    // The directory is importedFromWay up to its last backslash, so it must
                    // contain one, and Path.GetFileName drops any directory in the attribute:
                    // dir\a.xml with p.pdf gives dir\p.pdf.
                    int ind = importedFromWay.LastIndexOf("\\");
                    var dd2 = importedFromWay.Substring(0, ind);
                    
                    string attached = Path.Combine(dd2, Path.GetFileName(nn.Value));
                    if (mapOuters.ContainsKey(tg))
                        mapOuters[tg] = attached;
                    else
                        mapOuters.Add(tg, attached);
                }

                var pLt1 = getRazdelByAbsoluteTag(RAZD_AUDIT);
                if (pLt1 != null && !string.IsNullOrEmpty(pLt1.getFullText(false)))
                {
                    var ttt = pLt1.ParentHierar.ParentTreeViewItem.Header as PanelTreeViewItem;
                    ttt.setExclude(false);
                }


                // Same lookup for АудитЗакл and its НаимФайлАЗ attribute.
                var nn1 = doc.DocumentElement.SelectSingleNode($"Документ/{RAZD_AUDIT}/@{NAIM_AZ}");
                if (nn1 != null)
                {
                    string tg = RAZD_AUDIT;
                    int ind = importedFromWay.LastIndexOf("\\");
                    var dd2 = importedFromWay.Substring(0, ind);

                    string attached = Path.Combine(dd2, Path.GetFileName(nn1.Value));
                    if (mapOuters.ContainsKey(tg))
                        mapOuters[tg] = attached;
                    else
                        mapOuters.Add(tg, attached);
                }
            }
        }

        /// <summary>
        /// For the Файл root, the first Документ/Пояснения panel and the first Документ/АудитЗакл
        /// panel, when present, get AutoActive set.
        /// </summary>
        protected override void runThruPanelsManual(PanelLight spravka, int vkladkaIndex)
        {
            base.runThruPanelsManual(spravka, vkladkaIndex);
            if (spravka.TagName == "Файл")
            {
                var plts = spravka.getPanelsByXPathFull("Документ/Пояснения");
                if (plts.Count > 0) plts[0].AutoActive = true;

                plts = spravka.getPanelsByXPathFull("Документ/АудитЗакл");
                if (plts.Count > 0) plts[0].AutoActive = true;
            }
        }
        /// <summary>
        /// The two attachment sections always answer false; all other sections go to the base.
        /// </summary>
        protected override bool isIgnoreUneditableAtribs(PanelLight panelLight)
        {
            if (panelLight.TagName == RAZD_POJASN
                ||
                panelLight.TagName == RAZD_AUDIT)
            {
                return false;
            }
            return base.isIgnoreUneditableAtribs(panelLight);
        }

        Dictionary<string, string> mapStra = new Dictionary<string, string>()
        {
            {"Пояснения","КнПокСтр" },
            {"КнигаПокупДЛ","КнПокДЛСтр" },
            {"КнигаПрод","КнПродСтр" },
            {"КнигаПродДЛ","КнПродДЛСтр" },
            {"ЖУчВыстСчФ","ЖУчВыстСчФСтр" },
            {"ЖУчПолучСчФ","ЖУчПолучСчФСтр" },
        };

        

        Button btnLoad = null;
    }
}
