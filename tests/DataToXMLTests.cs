using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace MessengerContentRecovery.Tests
{
	/// <summary>
	/// Runs the program on .id2 files made here, under a temporary XDG_DATA_HOME (LocalApplicationData
	/// under Mono), and reads back what it writes in Personal\MessengerContentRecovery.
	/// </summary>
	public class DataToXMLTests : IDisposable
	{
		private const string Puid = "0003BFFD8A2B7C41";
		/// <summary>
		/// A fresh mail per test keeps each catalog file distinct in the shared output folder, and
		/// Dispose deletes only that file.
		/// </summary>
		private readonly string mail = Guid.NewGuid().ToString("N") + "@example.com";
		private readonly string datos = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		private readonly string salida = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MessengerContentRecovery");

		public DataToXMLTests()
		{
			// Must be set before the program runs so its data folder resolves under the temporary
			// directory.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", datos);
		}

		public void Dispose()
		{
			File.Delete(Catalogo);
			if (Directory.Exists(datos))
				Directory.Delete(datos, true);
		}

		private string Catalogo
		{
			get { return Path.Combine(salida, mail + ".xml"); }
		}

		/// <summary>
		/// Writes texto as UTF-16, encrypted with AES-128-CBC under the key that CryptDeriveKey gives
		/// for the SHA-1 of the PUID: the first 16 bytes of the SHA-1 of that hash XORed into 64 bytes of 0x36.
		/// </summary>
		private void Guardar(string tipo, string archivo, string texto)
		{
			string carpeta = Path.Combine(datos, "Microsoft", "Messenger", mail, "ObjectStore", tipo);
			Directory.CreateDirectory(carpeta);
			byte[] hash = new SHA1Managed().ComputeHash(Encoding.Unicode.GetBytes(Puid));
			byte[] buffer = new byte[64];
			for (int i = 0; i < buffer.Length; i++)
				buffer[i] = (byte)(0x36 ^ (i < hash.Length ? hash[i] : 0));
			using (Aes aes = Aes.Create())
			{
				// AES-128 needs 16 of the 20 SHA-1 bytes.
				aes.Key = new SHA1Managed().ComputeHash(buffer).Take(16).ToArray();
				aes.IV = new byte[16];
				byte[] plano = Encoding.Unicode.GetBytes(texto);
				File.WriteAllBytes(Path.Combine(carpeta, archivo), aes.CreateEncryptor().TransformFinalBlock(plano, 0, plano.Length));
			}
		}

		/// <summary>
		/// Starts the program for the mail and PUID, and returns the text of each message box it
		/// showed, closing each one.
		/// </summary>
		private List<string> Ejecutar(string puid = Puid)
		{
			List<string> mensajes = new List<string>();
			// The timer ticks on the UI thread inside each modal box's message loop, so every 50
			// ms it can close boxes that would otherwise block the run.
			using (Timer timer = new Timer { Interval = 50 })
			{
				timer.Tick += delegate
				{
					// Copied into an ArrayList first because closing a form removes it from
					// Application.OpenForms while the loop runs.
					foreach (Form caja in new ArrayList(Application.OpenForms))
					{
						// Reads the box text from a non-public instance field of each open form,
						// since message boxes expose no public text property.
						mensajes.Add((string)caja.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(caja));
						caja.Close();
					}
				};
				timer.Start();
				// Runs the program synchronously with the mail and PUID as its two arguments; it
				// returns only after every box is closed.
				typeof(DataToXML).Assembly.EntryPoint.Invoke(null, new object[] { new[] { mail, puid } });
			}
			return mensajes;
		}

		[Fact]
		public void CatalogsEveryTypeWithItsAttributes()
		{
			Guardar("Backgrounds", "bg1.id2", "1\tSunset\t<bg/>");
			Guardar("Backgrounds", "bg2.id2", "2\tBeach\t<bg/>");
			Guardar("CustomEmoticons", "emo.id2", "3\tSmile\t<emo/>\tKey : - )");
			Guardar("Winks3", "wink.id2", "4\tWave\t<obj stamp=\"1234\" />");
			Guardar("Winks", "otro.id2", "5\tHello\t<w/>");

			Assert.Empty(Ejecutar());

			XmlDocument catalogo = new XmlDocument();
			catalogo.Load(Catalogo);
			Dictionary<string, XmlElement> porArchivo = new Dictionary<string, XmlElement>();
			List<string> ids = new List<string>();
			foreach (XmlElement objeto in catalogo.DocumentElement.ChildNodes)
			{
				porArchivo.Add(objeto.GetAttribute("file"), objeto);
				ids.Add(objeto.GetAttribute("id"));
			}
			Assert.Equal("Objetos", catalogo.DocumentElement.Name);
			Assert.Equal(new[] { "1", "2", "3", "4", "5" }, ids);
			Assert.Equal("Backgrounds", porArchivo["bg1.dt2"].Name);
			Assert.Equal("Sunset", porArchivo["bg1.dt2"].GetAttribute("nombre"));
			Assert.Equal("Beach", porArchivo["bg2.dt2"].GetAttribute("nombre"));
			Assert.Equal("CustomEmoticons", porArchivo["emo.dt2"].Name);
			Assert.Equal("Smile", porArchivo["emo.dt2"].GetAttribute("nombre"));
			Assert.Equal(":-)", porArchivo["emo.dt2"].GetAttribute("key"));
			Assert.Equal("Winks3", porArchivo["wink.dt2"].Name);
			Assert.Equal("Wave", porArchivo["wink.dt2"].GetAttribute("nombre"));
			Assert.Equal("1234", porArchivo["wink.dt2"].GetAttribute("stamp"));
			Assert.Equal("Winks", porArchivo["otro.dt2"].Name);
			Assert.Equal("Hello", porArchivo["otro.dt2"].GetAttribute("nombre"));
		}

		[Fact]
		public void WrongPuidStopsTheScanWithOneMessage()
		{
			Guardar("Backgrounds", "bg1.id2", "1\tSunset\t<bg/>");
			Guardar("UserTile", "tile.id2", "2\tMe\t<tile/>");

			// Differs from Puid only in the last digit; the second file must not produce a second
			// message.
			Assert.Equal(new[] { "PUID Incorrecto Obtener PUID / Get PUID" }, Ejecutar("0003BFFD8A2B7C42"));
			Assert.False(File.Exists(Catalogo));
		}

		[Fact]
		public void MissingFolderIsReported()
		{
			Assert.Equal(new[] { "El directorio asociado a tu correo no existe / No Data" }, Ejecutar());
			Assert.False(File.Exists(Catalogo));
		}

		[Fact]
		public void ItemWithoutTagIsLoggedAsError()
		{
			Directory.CreateDirectory(salida);
			string log = Path.Combine(salida, "errores.txt");
			// The log is appended to across runs, so only text written after this length is
			// checked.
			long antes = File.Exists(log) ? new FileInfo(log).Length : 0;
			Guardar("Backgrounds", "bg1.id2", "1\tSunset");

			Assert.Equal(new[] { "Error" }, Ejecutar());
			Assert.Contains("Mensaje:", File.ReadAllText(log).Substring((int)antes));
			Assert.False(File.Exists(Catalogo));
		}
	}
}
