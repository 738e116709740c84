/*
 * Extends NoNdpi508 with two validation overrides. Each one collects sections by absolute tag and
 * skips excluded ones. It then gathers code values from nested panels and appends PanelError
 * entries through addErrorHierarObjects when a dependent attribute is missing or has the wrong
 * value. Errors are attached to the section rz1, so they point at that section.
 */
using System;
using System.Collections.Generic;
using WpfFormsLib.classes;
using System.Windows;


using WpfFormsLib;
using System.Windows.Controls;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.classes.nabivalka.panelext;
using System.Security.Cryptography;
using WpfFormsRes.forms.fns.ndpi;
using System.Xaml;

namespace QuaroNia
{
  using WpfFormsRes.forms.fns.ndpi;
  internal class NoNdpi509 : QuaroNia.forms.fns.NoNdpi508.NoNdpi508 {

    /// <summary>
    /// Within each ИсчУплНалУг section, every РасчНалВидУгл block collects the КодДПИ of all its
    /// ДанДПИУгУч panels. If any of them is 01150 and the section's Куг is empty, an error is
    /// added.
    /// </summary>
    public override void checkRazdel7(List<PanelError> a) {
      List<PanelLight> rz = getRazdelsByAbsoluteTag("ИсчУплНалУг");
      foreach (var rz1 in rz) {
        if (rz1.Excluded)
          continue;
        // РасчНалВидУгл
        List<PanelLight> bls = rz1.getPanelsOwnByTagNameFull("РасчНалВидУгл");
        foreach (var ef1 in bls) {
          var dpiUg = ef1.getPanelOwnByTagName("ДанДПИУг");
          var b3s = dpiUg.getPanelsOwnByTagNameFull("ДанДПИУгУч");
          // Куг is read from the section rather than from the block, so a section with two
          // matching blocks gets the same error twice.
          var panKug = rz1.getAtribByTagname("Куг");
          List<string> kdpis = new List<string>();
          foreach (var b3 in b3s) {
            PanelAtrib kd = b3.getAtribByTagname("КодДПИ");
            kdpis.Add(kd.Value);
          }
          // В случае, если элемент <КодДПИ> = 01150, то элемент <Куг> обязательно к заполнению            
          if (kdpis.Contains("01150")) {
            if (panKug.IsEmpty) {
              addErrorHierarObjects(a, rz1, new object[] { panKug, "обязательно к заполнению при значении элемента <КодДПИ> = 01150" });
            }
          }
        }

      }
    }

    /// <summary>
    /// For each КолПИУчНал block, collects every ПрКоэф and checks ПрНП and КодСуб against them.
    /// For example, ПрКоэф {"02"} with ПрНП "1" adds the "must be 2" error, and also requires
    /// КодСуб. If both 01 and 02 are present, ПрНП fails one of the two rules whatever its value.
    /// </summary>
    public override void checkKoefsRazdel5(List<PanelError> a) {

      List<PanelLight> rz = getRazdelsByAbsoluteTag("ИсчУплНалИскл");
      foreach (var rz1 in rz) {
        if (rz1.Excluded)
          continue;
          // КолПИУчНал
          List<PanelLight> bls = rz1.getPanelsOwnByTagNameFull("КолПИУчНал");
        foreach (var ef1 in bls) {
          List<PanelLight> b6s = ef1.getPanelsOwnByTagNameFull("ПрЗначКоэф");
          // Unlike checkRazdel7, ПрНП and КодСуб are read from the block, not from the section.
          var panPrNP = ef1.getAtribByTagname("ПрНП");
          var panSubNp = ef1.getAtribByTagname("КодСуб");
          List<string> prks = new List<string>();
          foreach (var b6 in b6s) {
            PanelAtrib pr = b6.getAtribByTagname("ПрКоэф");
            prks.Add(pr.Value);
          }
          // ПрНП должен принимать значение "1" в случае, если элемент <ПрКоэф> = 01 или 03
          if (prks.Contains("01") || prks.Contains("03")) {
            if (panPrNP.Value != "1") {
              addErrorHierarObjects(a, rz1, new object[] { panPrNP, "должен принимать значение \"1\" при значении элемента <ПрКоэф> = 01 | 03" });
            }
          }
          // ПрНП должен принимать значение "2" в случае, если элемент <ПрКоэф> = 02
          if (prks.Contains("02")) {
            if (panPrNP.Value != "2") {
              addErrorHierarObjects(a, rz1, new object[] { panPrNP, "должен принимать значение \"2\" при значении элемента <ПрКоэф> = 02" });
            }
          }
          // КодСуб должен заполняться в случае, если элемент <ПрКоэф> = 01 | 02 | 03 или если значение элемента <ПрНП> = 1 | 2
          if (prks.Contains("01") || prks.Contains("02") || prks.Contains("03") ||
            panPrNP.Value == "1" || panPrNP.Value == "2") {
            if (panSubNp.IsEmpty) {
              addErrorHierarObjects(a, rz1, new object[] { panSubNp, "обязательно к заполнению при значении элемента <ПрКоэф> = 01 | 02 | 03 или <ПрНП> = 1 | 2" });
            }
          }
          // элемент КодСуб не должен заполняться  в случае, если элемент <ПрКоэф> != 01 | 02 | 03 или значение элемента <ПрНП> != 1 | 2
          if (!prks.Contains("01") && !prks.Contains("02") && !prks.Contains("03") &&
            panPrNP.Value != "1" && panPrNP.Value != "2") {
            if (!panSubNp.IsEmpty) {
              addErrorHierarObjects(a, rz1, new object[] { panSubNp, "не заполняется при значении элемента <ПрКоэф> != 01 | 02 | 03 и <ПрНП> != 1 | 2" });
            }
          }
        }

      }


    }
  }
}
