/*
 * Reuses NoAkctabak501 unchanged, inheriting all of its overrides under a separate class name.
 */
using WpfFormsLib.forms;

namespace QuaroNia
{
    public class NoAkctabak502 : NoAkctabak501
    {
    }
}
