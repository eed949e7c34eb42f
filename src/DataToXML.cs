using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Runtime.InteropServices;

namespace MessengerContentRecovery
{
	/// <summary>
	/// Builds an XML catalogue of one account's stored objects: one element per decrypted .id2
	/// file, under a single "Objetos" root.
	/// </summary>
	public class DataToXML
	{
		[DllImport("advapi32.dll", EntryPoint = "CryptAcquireContext", CharSet = CharSet.Auto)]
		static extern bool CryptAcquireContext(out IntPtr hProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

		[DllImport("advapi32.dll", EntryPoint = "CryptCreateHash", CharSet = CharSet.Auto)]
		static extern bool CryptCreateHash(IntPtr hProv, uint Algid, IntPtr hKey, uint dwFlags, out IntPtr phHash);

		[DllImport("advapi32.dll", EntryPoint = "CryptHashData", CharSet = CharSet.Auto)]
		static extern bool CryptHashData(IntPtr hHash, byte[] pbData, uint dwDataLen, uint dwFlags);

		[DllImport("advapi32.dll", EntryPoint = "CryptDeriveKey", CharSet = CharSet.Auto)]
		static extern bool CryptDeriveKey(IntPtr hProv, uint Algid, IntPtr hBaseData, uint dwFlags, out IntPtr phKey);

		[DllImport("advapi32.dll", EntryPoint = "CryptDecrypt", CharSet = CharSet.Auto)]
		static extern bool CryptDecrypt(IntPtr hKey, IntPtr hHash, bool Final, uint dwFlags, byte[] pbData, ref uint pdwDataLen);

		[DllImport("advapi32.dll", EntryPoint = "CryptDestroyKey", CharSet = CharSet.Auto)]
		static extern bool CryptDestroyKey(IntPtr hKey);

		[DllImport("advapi32.dll", EntryPoint = "CryptDestroyHash", CharSet = CharSet.Auto)]
		static extern bool CryptDestroyHash(IntPtr hHash);

		[DllImport("advapi32.dll", EntryPoint = "CryptReleaseContext", CharSet = CharSet.Auto)]
		static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

		private const uint PROV_RSA_AES = 24;
		private const uint CALG_SHA1 = 32772;
		private const uint CALG_AES_128 = 26126;
		private const uint CRYPT_EXPORTABLE = 0x00000001;

		private readonly string mail;
		private readonly string puid;
		internal XmlDocument datos = new XmlDocument();
		private readonly XmlNode declaracion;
		private readonly XmlElement objetos;
		private XmlElement elemento;
		private XmlAttribute atributo;

		public DataToXML(string correo, string passportid)
		{
			Stream archivoId2 = null;
			try
			{
				mail = correo;
				puid = passportid;
				declaracion = datos.CreateNode(XmlNodeType.XmlDeclaration, "", "");
				datos.AppendChild(declaracion);
				objetos = datos.CreateElement("", "Objetos", "");
				datos.AppendChild(objetos);

				int id = 1;
				if (Directory.Exists(string.Format(@"{0}\Microsoft\Messenger\{1}\ObjectStore\", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), mail)))
				{
					bool puidIncorrecto = false;
					string objectStore = string.Format(@"{0}\Microsoft\Messenger\{1}\ObjectStore\", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), mail);

					foreach (string directorio in Directory.GetDirectories(objectStore))
					{
						foreach (string archivo in Directory.GetFiles(directorio, "*.id2"))
						{
							archivoId2 = new FileStream(archivo, FileMode.Open, FileAccess.Read);
							// The subfolder name is the object type. Decrypt matches it against
							// the known type names.
							string tipoObj = Path.GetFileName(directorio);
							string nombOrigin = Path.GetFileName(archivo);
							// The catalogue refers to the companion .dt2 file. Replace changes
							// every "id2" in the name, not only the extension.
							nombOrigin = nombOrigin.Replace("id2", "dt2");

							/*decriptar archivo*/
							if (!Decrypt(archivoId2, puid, tipoObj, id, nombOrigin, mail))
							{
								// Any decryption failure is taken as a wrong PUID. This flag also
								// ends the outer folder loop, so no further items are read.
								puidIncorrecto = true;
								archivoId2.Close();
								MessageBox.Show("PUID Incorrecto Obtener PUID / Get PUID");
								break;
							}

							archivoId2.Close();
							// The id only advances after a successful item, so ids run 1, 2, 3…
							// across all folders in scan order.
							id++;
						}

						if (puidIncorrecto)
							break;
					}
				}
				else
					MessageBox.Show("El directorio asociado a tu correo no existe / No Data");
			}
			catch (Exception ex1)
			{
				if (archivoId2 != null)
					archivoId2.Close();
				MessageBox.Show("Error");
				error(ex1.Message, ex1.Source, ex1.StackTrace);
			}
		}


		/// <summary>
		/// Returns false only when a CryptoAPI step fails. Parsing exceptions propagate to the
		/// constructor's catch, which stops the whole scan.
		/// </summary>
		private bool Decrypt(Stream source, string puid, string tObj, int id, string fichero, string mail)
		{
			if (puid == null) throw new ArgumentNullException("puid");

			IntPtr hProv, hHash, hKey;
			byte[] encryptedData = new byte[(int)source.Length];
			uint encryptedDataLen = (uint)encryptedData.Length;
			source.Read(encryptedData, 0, encryptedData.Length);

			if (!CryptAcquireContext(out hProv, null, null, PROV_RSA_AES, 0))
				return false;

			if (!CryptCreateHash(hProv, CALG_SHA1, IntPtr.Zero, 0, out hHash))
			{
				CryptReleaseContext(hProv, 0);
				return false;
			}

			// The key is derived from the SHA-1 of the PUID as UTF-16 bytes, two per character.
			// Convert.ToUInt16 throws if that exceeds 65535 bytes.
			if (!CryptHashData(hHash, Encoding.Unicode.GetBytes(puid), Convert.ToUInt16(puid.Length * 2), 0))
			{
				CryptDestroyHash(hHash);
				CryptReleaseContext(hProv, 0);
				return false;
			}

			if (!CryptDeriveKey(hProv, CALG_AES_128, hHash, CRYPT_EXPORTABLE, out hKey))
			{
				CryptDestroyHash(hHash);
				CryptReleaseContext(hProv, 0);
				return false;
			}

			// With Final set, padding is removed and encryptedDataLen is reduced to the plaintext
			// length. The buffer is decrypted in place.
			if (!CryptDecrypt(hKey, IntPtr.Zero, true, 0, encryptedData, ref encryptedDataLen))
			{
				CryptDestroyKey(hKey);
				CryptDestroyHash(hHash);
				CryptReleaseContext(hProv, 0);
				return false;
			}

			// Only the first encryptedDataLen bytes are plaintext. The rest of the buffer is
			// padding left from the ciphertext.
			string data = Encoding.Unicode.GetString(encryptedData, 0, (int)encryptedDataLen);
			data = data.Replace("\t", " ");
			// The name runs from after the first space to two characters before the first '<'. For
			// example, "X Smile <" gives start 2 and length 8-1-2=5, which is "Smile". If there is
			// no '<', or it comes before the space, the length is negative and Substring throws.
			string textoAMostrar = data.Substring(data.IndexOf(" ") + 1, data.IndexOf("<") - data.IndexOf(" ") - 2);

			// Backgrounds, UserTile and any type not handled below take the common attributes.
			if (tObj != "CustomEmoticons" && tObj != "DeluxeDisplayPictures" && tObj != "DynamicBackgrounds" && tObj != "Winks3")
			{
				elemento = datos.CreateElement("", tObj, "");

				atributo = datos.CreateAttribute("id");
				atributo.Value = id.ToString();
				elemento.SetAttributeNode(atributo);

				atributo = datos.CreateAttribute("nombre");
				atributo.Value = textoAMostrar;
				elemento.SetAttributeNode(atributo);

				atributo = datos.CreateAttribute("file");
				atributo.Value = fichero;
				elemento.SetAttributeNode(atributo);
			}

			if (tObj == "CustomEmoticons")
			{
				// The emoticon key is everything after the first "Key", with all spaces removed.
				string clave = data.Substring(data.IndexOf("Key") + 3);
				clave = clave.Replace(" ", "");

				elemento = datos.CreateElement("", tObj, "");

				atributo = datos.CreateAttribute("id");
				atributo.Value = id.ToString();
				elemento.SetAttributeNode(atributo);

				atributo = datos.CreateAttribute("key");
				atributo.Value = clave;
				elemento.SetAttributeNode(atributo);

				atributo = datos.CreateAttribute("nombre");
				atributo.Value = textoAMostrar;
				elemento.SetAttributeNode(atributo);

				atributo = datos.CreateAttribute("file");
				atributo.Value = fichero;
				elemento.SetAttributeNode(atributo);
			}

			if (tObj == "DeluxeDisplayPictures" || tObj == "DynamicBackgrounds" || tObj == "Winks3")
			{
				// The +7 skips the six characters of stamp= plus the opening quote. The value ends
				// at the next quote.
				string desdeStamp = data.Substring(data.IndexOf("stamp=") + 7);
				string stamp = desdeStamp.Substring(0, desdeStamp.IndexOf("\""));

				elemento = datos.CreateElement("", tObj, "");

				atributo = datos.CreateAttribute("id");
				atributo.Value = id.ToString();
				elemento.SetAttributeNode(atributo);

				atributo = datos.CreateAttribute("nombre");
				atributo.Value = textoAMostrar;
				elemento.SetAttributeNode(atributo);

				atributo = datos.CreateAttribute("stamp");
				atributo.Value = stamp;
				elemento.SetAttributeNode(atributo);

				atributo = datos.CreateAttribute("file");
				atributo.Value = fichero;
				elemento.SetAttributeNode(atributo);
			}

			objetos.AppendChild(elemento);

			try
			{
				Directory.CreateDirectory(string.Format(@"{0}\MessengerContentRecovery\", Environment.GetFolderPath(Environment.SpecialFolder.Personal)));
				Directory.CreateDirectory(string.Format(@"{0}\MessengerContentRecovery\temp\", Environment.GetFolderPath(Environment.SpecialFolder.Personal)));
				// The whole catalogue is rewritten after every item, so the file holds everything
				// read up to the last success.
				datos.Save(string.Format(@"{0}\MessengerContentRecovery\{1}.xml", Environment.GetFolderPath(Environment.SpecialFolder.Personal), mail));
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error");
				error(ex.Message, ex.Source, ex.StackTrace);
			}
			finally
			{
				CryptDestroyKey(hKey);
				CryptDestroyHash(hHash);
				CryptReleaseContext(hProv, 0);
			}
			
			return true;
		}

		private static void error(string msg, string fuente, string donde)
		{
			try
			{
				// The log goes to the folder that Decrypt creates. If writing it fails, only a
				// message box is shown.
				StreamWriter writer = File.AppendText(string.Format(@"{0}\MessengerContentRecovery\errores.txt", Environment.GetFolderPath(Environment.SpecialFolder.Personal)));
				writer.WriteLine("[{0}] Mensaje: {1}", DateTime.Now, msg);
				writer.WriteLine("[{0}] Fuente: {1}", DateTime.Now, fuente);
				writer.WriteLine("[{0}] En: {1}", DateTime.Now, donde);
				writer.Close();
			}
			catch (Exception)
			{
				MessageBox.Show("Error");
			}
		}
	}
}
