/*
 * Pairs a code with a name; converting to text yields only the name.
 */
#region Using Directives

using System.Windows.Forms;



#endregion


namespace ValroLor {
internal sealed class FairHotelCountry {
	internal string	Code = "";
	internal string Name = "";
	public override string ToString() {
		return Name;
	}
}

}
