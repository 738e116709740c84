/*
 * After the base calculation, fills "НалПУ" in every "СумПУ" subsection with a total matched by
 * КБК and ОКТМО. For each "СумНалПУ" section that has a КБК, each child that has an ОКТМО gets a
 * sum from getSumFor030. That sum adds "ПодлУпл" from the included "РасчНБКод" children of
 * matching "РасчНБЗабВод" sections, plus the own "ПодлУпл" of matching "РасчНБИсклЗабВод"
 * sections. Excluded sections contribute nothing.
 */
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.classes.nabivalka.panelext;
using System.Collections.Generic;

namespace QuaroNia.forms.fns.Vodanal
{
    public class NoVodanal502 : WpfFormsLib.forms.proc2018_hierar
    {
        protected override void calcManual(List<PanelError> res)
        {
            base.calcManual(res);
            calc030();
        }

        private void calc030()
        {
            List<PanelLight> razdels = getRazdelsByAbsoluteTag("СумНалПУ");
            foreach (PanelLight spls in razdels)
            {
                PanelAtrib razdelKbk = spls.getAtribByTagname("КБК");
                if (razdelKbk.IsEmpty)
                    continue;
                List<PanelLight> sumpus = spls.getPanelsOwnByTagName("СумПУ");
                foreach (PanelLight pl in sumpus)
                {
                    PanelAtrib sumPuOktmo = pl.getAtribByTagname("ОКТМО");
                    if (sumPuOktmo.IsEmpty)
                        continue;
                    long summa = getSumFor030(razdelKbk.Value,
                        sumPuOktmo.Value);
                    PanelAtrib sumPuAtrNalPuAtrib = pl.getAtribByTagname("НалПУ");
                    // The computed value is written only when AC is set; otherwise the existing
                    // value is kept.
                    if (sumPuAtrNalPuAtrib.AC)
                        sumPuAtrNalPuAtrib.Value = summa.ToString();
                }
            }
        }

        private class KbkPair
        {
            public string kbk;
            public string oktmo;
            public long sum;

            internal bool isGutKbkOktmo(string kbk1, string oktmo1)
            {
                // A pair with an empty КБК or ОКТМО never matches, even when the arguments are
                // empty too.
                return !string.IsNullOrEmpty(kbk)
                    && !string.IsNullOrEmpty(oktmo)
                    && kbk == kbk1
                    && oktmo == oktmo1;
            }
        }

        private long getSumFor030(string kbk1, string oktmo1)
        {
            // Example: two included matching "РасчНБКод" rows of 100 and 50, plus one matching
            // exclusion section with 30, give 180.
            long res = 0;
            List<PanelLight> rnbs = getRazdelsByAbsoluteTag("РасчНБЗабВод");
            foreach (PanelLight rnb in rnbs)
            {
                if (rnb.Excluded)
                    continue;
                KbkPair pair = getKbkOktmoPair(rnb);
                if (pair.isGutKbkOktmo(kbk1, oktmo1))
                {
                    List<PanelLight> rnbkods = rnb.getPanelsOwnByTagNameFull("РасчНБКод");
                    foreach (PanelLight rnbkod in rnbkods)
                    {
                        if (rnbkod.Excluded)
                            continue;
                        PanelAtrib rnbkodatib = rnbkod.getAtribByTagname("ПодлУпл");
                        // long.Parse throws when ValueToCalc is not an integer string.
                        res += long.Parse(rnbkodatib.ValueToCalc);
                    }
                }
            }
            List<PanelLight> rnbExts = getRazdelsByAbsoluteTag("РасчНБИсклЗабВод");
            foreach (PanelLight rnbExt in rnbExts)
            {
                if (rnbExt.Excluded)
                    continue;
                KbkPair pair = getKbkOktmoPair(rnbExt);
                if (pair.isGutKbkOktmo(kbk1, oktmo1))
                {
                    // For exclusion sections, the section's own "ПодлУпл" is added rather than
                    // child rows.
                    res += pair.sum;
                }
            }
            
            return res;
        }

        private KbkPair getKbkOktmoPair(PanelLight r2)
        {
            PanelAtrib kbkini = r2.getAtribByTagname("КБК");
            PanelAtrib oktmini = r2.getAtribByTagname("ОКТМО");
            PanelAtrib podlupl = r2.getAtribByTagname("ПодлУпл");
            KbkPair pair2 = new KbkPair() { kbk = kbkini.Value, oktmo = oktmini.Value };
            // Without a "ПодлУпл" attribute the sum stays 0. The sum is only used for exclusion
            // sections.
            if (podlupl != null)
            {
                pair2.sum = long.Parse(podlupl.ValueToCalc);
            }
            return pair2;
        }
    }
}
