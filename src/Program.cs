using System;
using System.Windows.Forms;

namespace MessengerContentRecovery
{
	static class Program
	{
		/// <summary>
		/// Catalogues the stored objects of the account given as mail, then PUID.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			if (args.Length < 2)
			{
				MessageBox.Show("Uso / Usage: MessengerContentRecovery.exe <correo / mail> <PUID>");
				return;
			}

			new DataToXML(args[0], args[1]);
		}
	}
}
