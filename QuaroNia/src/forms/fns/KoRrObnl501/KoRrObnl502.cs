/*
 * Inherits all of KoRrObnl501's behaviour without any change.
 */
namespace QuaroNia.forms.fns.KoRrObnl501 {
	internal class KoRrObnl502 : KoRrObnl501 {


	}
}
