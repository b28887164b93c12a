// Stand-in for OpenNETCF's GroupBox, which no registry here serves, written from its callers in
// src/: System.Windows.Forms.GroupBox does the work.
namespace OpenNETCF.Windows.Forms
{
	public class GroupBox : System.Windows.Forms.GroupBox
	{
		/// <summary>
		/// Kept for the callers; System.Windows.Forms.GroupBox draws its own frame.
		/// </summary>
		public System.Windows.Forms.BorderStyle BorderStyle { get; set; }
	}
}
