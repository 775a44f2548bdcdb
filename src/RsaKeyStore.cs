using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;

#region Классы шифрования
/// <summary>
/// Классы для работы с шифрованием - документация
/// </summary>
public sealed class RsaKeyStore
{
	/// <summary>
	///    Делегат для отображения сообщения
	/// </summary>
	/// <param name="p"> признак ошибки сообщения </param>
	/// <param name="p_1"> текст сообщения </param>
	public delegate void StatusCallback(bool p, string p_1);

	private StatusCallback Message;
	private string strParameters_close;
	private string strParameters_open;
	private System.Text.UnicodeEncoding ue_Unicode;
	private byte[] abyKey;
	private string strOpen;
	private string strClose;

	/// <summary>
	///    Конструктор
	/// </summary>
	public RsaKeyStore()
	{
		ue_Unicode = new System.Text.UnicodeEncoding();
		// Ключ-заполнитель, задаётся при развёртывании
		abyKey = new System.Byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
		strOpen = string.Empty;
		strClose = string.Empty;
	}
	/// <summary>
	///    Получить путь к открытым ключам
	/// </summary>
	/// <returns>Путь</returns>
	public string GetPrimaryDirectory()
	{
		return strOpen;
	}
	/// <summary>
	///    Задать путь к открытым ключам
	/// </summary>
	/// <param name="p"> путь</param>
	public void SetPrimaryDirectory(string p)
	{
		strOpen = p;

		if (string.IsNullOrEmpty(strClose))
			strClose = strOpen;
	}
	/// <summary>
	///    Получить путь к закрытым ключам
	/// </summary>
	/// <returns>Путь</returns>
	public string GetFallbackDirectory()
	{
		return strClose;
	}
	/// <summary>
	///    Задать путь к закрытым ключам
	/// </summary>
	/// <param name="p"> путь</param>
	public void SetFallbackDirectory(string p)
	{
		strClose = p;
	}
	/// <summary>
	///    Задать делегат для сообщения об ошибках
	/// </summary>
	/// <param name="p"> делегат</param>
	public void SetStatusCallback(StatusCallback p)
	{
		Message = p;
	}
	/// <summary>
	///    Сообщения в режиме отладки
	/// </summary>
	/// <param name="p"> Текст</param>
	private void MessageOnDebug(string p)
	{
		if (Message != null)
			Message(false, p);
	}
	/// <summary>
	///    Сообщение об ошибке
	/// </summary>
	/// <param name="p"> Текст</param>
	private void MessageOnError(string p)
	{
		if (Message != null)
			Message(true, p);
	}
	/// <summary>
	///    Получить путь для файла ключа
	/// </summary>
	/// <param name="b"> true - открытый ключ, false - закрытый</param>
	/// <param name="strKey"> Имя ключа</param>
	private string GetFullPathOpenKey(bool b, string strKey)
	{
		string strValue = string.Empty;
		if (b)
			strValue = strOpen + strKey + dev_charp_corporate_netco_dll.Extensions.Base64Decode("LnB1YmxpYy5rZXk=");
		else
			strValue = strClose + strKey + dev_charp_corporate_netco_dll.Extensions.Base64Decode("LnByaXZhdGUua2V5");
		return strValue;
	}
	/// <summary>
	///    Получить путь для открытого ключа
	/// </summary>
	/// <param name="strKey"> Имя ключа</param>
	private string GetFullPathOpenKey(string strKey)
	{
		return GetFullPathOpenKey(true, strKey);
	}
	/// <summary>
	///    Получить путь для закрытого ключа
	/// </summary>
	/// <param name="strKey"> Имя ключа</param>
	private string GetFullPathCloseKey(string strKey)
	{
		return GetFullPathOpenKey(false, strKey);
	}
	/// <summary>
	///    Проверить наличие пары ключей
	/// </summary>
	/// <param name="strKey"> Имя ключа</param>
	/// <returns> true - сохранены, false - нет</returns>
	public bool KeyFilesExist(string strKey)
	{
		if (!System.IO.File.Exists(GetFullPathCloseKey(strKey)))
			return false;
		if (System.IO.File.Exists(GetFullPathOpenKey(strKey)))
			return true;
		return false;
	}
	/// <summary>
	///    Проверить наличие открытого ключа
	/// </summary>
	/// <param name="strKey"> Имя ключа</param>
	/// <returns> true - сохранен, false - нет</returns>
	public bool PrimaryKeyFileExists(string strKey)
	{
		if (System.IO.File.Exists(GetFullPathOpenKey(strKey)))
			return true;
		return false;
	}
	/// <summary>
	///    Сгенерировать и сохранить пару открытого и закрытого ключей
	/// </summary>
	/// <param name="KeyId_in"> Имя ключа</param>
	public void GenerateKeyPair(string KeyId_in)
	{
		RSACryptoServiceProvider rsa_openclose = new RSACryptoServiceProvider(1024);

		strParameters_close = rsa_openclose.ToXmlString(true);
		strParameters_open = rsa_openclose.ToXmlString(false);

		//Сохранить ключ в файле
		System.IO.File.WriteAllText(GetFullPathCloseKey(KeyId_in), strParameters_close);
		System.IO.File.WriteAllText(GetFullPathOpenKey(KeyId_in), strParameters_open);
	}
	/// <summary>
	///    Удалить пару открытого и закрытого ключей
	/// </summary>
	/// <param name="KeyId_in"> Имя ключа</param>
	/// <returns> 0 - нет ошибок</returns>
	public int DeleteKeyFiles(string KeyId_in)
	{
		if (System.IO.File.Exists(GetFullPathCloseKey(KeyId_in)))
			System.IO.File.Delete(GetFullPathCloseKey(KeyId_in));

		if (System.IO.File.Exists(GetFullPathOpenKey(KeyId_in)))
			System.IO.File.Delete(GetFullPathOpenKey(KeyId_in));

		return 0;
	}
	/// <summary>
	///    Шифрует файл
	/// </summary>
	/// <param name="source_key_id"> имя открытого ключа отправителя </param>
	/// <param name="receiver_key_id"> имя открытого ключа получателя </param>
	/// <param name="input"> данные </param>
	/// <param name="add_sign"> добавить подпись </param>
	/// <param name="add_sign_in_file"> добавить подпись в начало результата </param>
	/// <param name="aby_out"> Зашифрованный файл</param>
	public string SealMessage(string source_key_id, string receiver_key_id, string input, bool add_sign, bool add_sign_in_file, out byte[] aby_out)
	{
		aby_out = new System.Byte[1];

		bool bInternalKey = false;
		if (receiver_key_id.IndexOf(dev_charp_corporate_netco_dll.Extensions.Base64Decode("QCNpbnRlcm5hbA==")) == 0)
			bInternalKey = true;
		else
		{
			if (!System.IO.File.Exists(GetFullPathOpenKey(receiver_key_id)))
				return string.Empty;
		}

		//Читаем открытый  ключ
		RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(1024);

		RSAParameters RSAKeyInfo = RSA.ExportParameters(false);

		if (bInternalKey)
			RSAKeyInfo.Modulus = GetInternalPublicModulus(receiver_key_id);
		else
			RSAKeyInfo.Modulus = GetReceiverPublicModulus(GetFullPathOpenKey(receiver_key_id));

		RSA.ImportParameters(RSAKeyInfo);

		//Отправляемый открытый ключ
		string	strOpenSign = string.Empty;
		if (add_sign)
		{
			if (string.IsNullOrEmpty(source_key_id))
				return string.Empty;

			if (!System.IO.File.Exists(GetFullPathOpenKey(source_key_id)))
				return string.Empty;

			strOpenSign = System.IO.File.ReadAllText(GetFullPathOpenKey(source_key_id));
		}
		//Данные для шифрования
		byte[] dataToEncrypt = ue_Unicode.GetBytes(input);

		//Генерируем пароли
		AesCipher crAes = new AesCipher();

		byte[] abyK;
		byte[] abyIV;

		List<byte> lstPassword = new List<byte>();

		crAes.GenerateKey(out abyK, out abyIV);

		//Формируем пароль
		lstPassword.AddRange(abyK);
		lstPassword.AddRange(abyIV);

		byte[] encryptedData = RSA.Encrypt(lstPassword.ToArray(), false);

		byte[] encryptedInput;
		byte[] sign = null;
		//Подпись
		if (add_sign_in_file)
		{
			if (string.IsNullOrEmpty(source_key_id))
				return string.Empty;

			//Получить подпись для пары ключей
			sign = SignBytes(source_key_id, encryptedData);

			if (sign == null)
			{
				return string.Empty;
			}
		}

		//Устанавливаем ключи и зашифровываем
		crAes.SetDeploymentKey(abyKey);
		crAes.SetSessionKey(abyK, abyIV);
		crAes.Encrypt(77621u, dataToEncrypt, out encryptedInput);

		//Готовим результат
		List<byte> lstResult = new List<byte>();
		lstResult.AddRange(encryptedData);
		lstResult.AddRange(encryptedInput);
		aby_out = lstResult.ToArray();

		string	strCRLF = dev_charp_corporate_netco_dll.Extensions.Base64Decode("DQo=");

		//Заголовок
		string strHeader = dev_charp_corporate_netco_dll.Extensions.Base64Decode("PHNuZGtyeXA=") + source_key_id + strCRLF;

		if (add_sign)
			strHeader	+= dev_charp_corporate_netco_dll.Extensions.Base64Decode("PE9wZW5LZXkh") + strOpenSign + strCRLF;

		string	strResult = strHeader;

		strResult	+=  dev_charp_corporate_netco_dll.Extensions.Base64Decode("PGRhdGE=")
				+ DateTime.Now.ToUniversalTime().ToString(dev_charp_corporate_netco_dll.Extensions.Base64Decode("ZGQuTU0uWVlZWSBISDptbTpzcyBaIA=="))
				+strCRLF
				+ dev_charp_corporate_netco_dll.Extensions.Base64Decode("PElORg==")
				+ Convert.ToBase64String(lstResult.ToArray())
				+strCRLF;

		if (add_sign_in_file && sign != null)
			strResult	+= dev_charp_corporate_netco_dll.Extensions.Base64Decode("PFNpZ24gaW4gZmlsZSE=") + Convert.ToBase64String(sign) + strCRLF;

		strResult	+= dev_charp_corporate_netco_dll.Extensions.Base64Decode("PCE2MzcyODU2ZXR5MTgwT1VU");

		return strResult;
	}

	public byte[]	SignBytes(string source_key_id, byte[] encryptedData)
	{
		//Имя файла с закрытым ключом
		string	strPrivatekeyFile = GetFullPathCloseKey(source_key_id);
		if(!System.IO.File.Exists(strPrivatekeyFile))
		{
			return null;
		}

		//Цифровая подпись
		RSACryptoServiceProvider rsaSign = new RSACryptoServiceProvider();
		SHA1Managed sha1Sign = new SHA1Managed();

		rsaSign.FromXmlString(System.IO.File.ReadAllText(GetFullPathCloseKey(source_key_id)));

		byte[] signature = sha1Sign.ComputeHash(encryptedData);
		return rsaSign.SignHash(signature, CryptoConfig.MapNameToOID(dev_charp_corporate_netco_dll.Extensions.Base64Decode("TUQ1Q3Bo"))); 
	}
	public bool	VerifySignature(string strPublicKey, byte[] dataToHash, byte[] sign)
	{
		RSACryptoServiceProvider rsaVerify = new RSACryptoServiceProvider();
		SHA1Managed sha1Verify = new SHA1Managed();

		rsaVerify.FromXmlString(strPublicKey);

		rsaVerify.VerifyData(dataToHash, CryptoConfig.MapNameToOID(dev_charp_corporate_netco_dll.Extensions.Base64Decode("TUQ1Q3Bo")), sign);

		byte[] signature = sha1Verify.ComputeHash(dataToHash);

		//Проверка
		return rsaVerify.VerifyHash(signature, CryptoConfig.MapNameToOID(dev_charp_corporate_netco_dll.Extensions.Base64Decode("TUQ1Q3Bo")), sign);
	}
	public bool	VerifySignatureFromFile(string source_key_id, byte[] dataToHash, byte[] sign)
	{
		//Имя файла с открытым ключом
		string	strPublickKeyFile = GetFullPathOpenKey(source_key_id);
		if(!System.IO.File.Exists(strPublickKeyFile))
		{
			MessageOnError(StringTable.Get(779162988) + source_key_id + StringTable.Get(779162966));
			return false;
		}

		return VerifySignature(System.IO.File.ReadAllText(GetFullPathOpenKey(source_key_id)), dataToHash, sign);
	}
	/// <summary>
	///    Получить значение поля из конверта
	/// </summary>
	/// <param name="strEnvelope"> текст конверта</param>
	/// <param name="strField"> имя поля</param>
	public string ParseEnvelopeField(string strEnvelope, string strField)
	{
		KeyValueStore store = new KeyValueStore();
		KeyValueStore.OpenResult result = store.Open(strEnvelope);
		if (result != KeyValueStore.OpenResult.Ok)
		{
			MessageOnError(StringTable.Get(779162933));
			return string.Empty;
		}
		return store.GetField(strField);
	}
	/// <summary>
	///    Расшифровать конверт
	/// </summary>
	/// <param name="strKeyId"> имя ключа получателя</param>
	/// <param name="strEnvelope"> текст конверта</param>
	/// <param name="strSourceKeyId"> имя ключа отправителя</param>
	/// <param name="bCheckSign"> проверять подпись</param>
	public string OpenEnvelope(string strKeyId, string strEnvelope, out string strSourceKeyId, bool bCheckSign)
	{
		string strResult = string.Empty;
		string strSender = string.Empty;
		strSourceKeyId = string.Empty;

		if (!System.IO.File.Exists(GetFullPathCloseKey(strKeyId)))
		{
			MessageOnError(StringTable.Get(779163072) + strSender + StringTable.Get(779163046) + strKeyId
				+ StringTable.Get(779163050) + GetFullPathCloseKey(strKeyId) + StringTable.Get(779187363));
			return strResult;
		}

		//Читаем закрытый ключ
		RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(1024);
		try
		{
			string strPrivateKey = System.IO.File.ReadAllText(GetFullPathCloseKey(strKeyId));
			RSA.FromXmlString(strPrivateKey);
		}
		catch (Exception ex)
		{
			MessageOnError(StringTable.Get(779163029) + ex.Message + StringTable.Get(779162735)
				+ GetFullPathCloseKey(strKeyId) + StringTable.Get(779162740));
			return strResult;
		}

		//Разбираем конверт
		KeyValueStore store = new KeyValueStore();
		KeyValueStore.OpenResult result = store.Open(strEnvelope);
		if (result != KeyValueStore.OpenResult.Ok)
		{
			MessageOnError(StringTable.Get(779162744));
			return strResult;
		}

		strSender = store.GetField(StringTable.Get(779162642));
		strSourceKeyId = strSender;

		string strData = store.GetField(StringTable.Get(779162650));
		byte[] abyData;
		try
		{
			abyData = Convert.FromBase64String(strData);
		}
		catch (Exception)
		{
			MessageOnError(StringTable.Get(779162850));
			return strResult;
		}
		if (abyData.Length < 128)
		{
			MessageOnError(StringTable.Get(779162850));
			return strResult;
		}

		//Подпись
		string strSign = string.Empty;
		byte[] abySign = null;
		if (bCheckSign)
		{
			strSign = store.GetField(StringTable.Get(779182940));
			if (string.IsNullOrEmpty(strSign))
			{
				MessageOnError(StringTable.Get(779162805));
				return strResult;
			}
			try
			{
				abySign = Convert.FromBase64String(strSign);
			}
			catch (Exception)
			{
				MessageOnError(StringTable.Get(779162782));
				return strResult;
			}
		}

		//Делим данные на зашифрованный пароль и зашифрованный текст
		List<byte> lstData = new List<byte>();
		lstData.AddRange(abyData);

		byte[] encryptedPassword = new byte[128];
		byte[] encryptedInput = new byte[lstData.Count - 128];
		lstData.CopyTo(0, encryptedPassword, 0, 128);
		lstData.CopyTo(128, encryptedInput, 0, lstData.Count - 128);

		//Проверка подписи
		if (bCheckSign)
		{
			string strOpenKey = store.GetField(StringTable.Get(779162415));
			// Отправителя подтверждает только его файл ключа; ключ из конверта может лишь отклонить подпись
			if (!string.IsNullOrEmpty(strSender) && PrimaryKeyFileExists(strSender))
			{
				if (!VerifySignatureFromFile(strSender, encryptedPassword, abySign))
				{
					MessageOnError(StringTable.Get(779162593));
					return strResult;
				}
			}
			else if (!string.IsNullOrEmpty(strOpenKey) && !VerifySignature(strOpenKey, encryptedPassword, abySign))
			{
				MessageOnError(StringTable.Get(779162423));
				return strResult;
			}
			else if (!VerifySignatureFromFile(strSender, encryptedPassword, abySign))
			{
				MessageOnError(StringTable.Get(779162593));
				return strResult;
			}
		}

		//Расшифровываем пароль и данные
		try
		{
			byte[] abyPassword = RSA.Decrypt(encryptedPassword, false);
			byte[] abyK = new byte[16];
			byte[] abyIV = new byte[16];

			List<byte> lstPassword = new List<byte>();
			lstPassword.AddRange(abyPassword);
			lstPassword.CopyTo(0, abyK, 0, 16);
			lstPassword.CopyTo(16, abyIV, 0, 16);

			byte[] decryptedInput;
			AesCipher crAes = new AesCipher();
			crAes.SetDeploymentKey(abyKey);
			crAes.SetSessionKey(abyK, abyIV);
			crAes.Decrypt(77621u, encryptedInput, out decryptedInput);

			strResult = ue_Unicode.GetString(decryptedInput);
		}
		catch (Exception ex)
		{
			MessageOnError(StringTable.Get(779162539) + ex.Message);
			strResult = string.Empty;
		}
		return strResult;
	}
	/// <summary>
	///    Расшифровать данные закрытым ключом RSA
	/// </summary>
	/// <param name="strIn"> зашифрованные данные</param>
	/// <param name="strPrivateKeyRsa"> ключ RSA в формате XML</param>
	public byte[] RsaDecryptBytes(byte[] strIn, string strPrivateKeyRsa)
	{
		RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(1024);

		RSA.FromXmlString(strPrivateKeyRsa);

		return RSA.Decrypt(strIn, false);
	}
	public byte[] RsaEncryptBytes(byte[] strIn, string strPrivateKeyRsa)
	{
		RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(1024);

		RSA.FromXmlString(strPrivateKeyRsa);

		return RSA.Encrypt(strIn, false);
	}
	/// <summary>
	///    Получить значение тега Modulus из файла с ключом
	/// </summary>
	/// <param name="strFullPathOpenKey"> путь к файлу с ключом</param>
	private string GetReceiverModulusTag(string strFullPathOpenKey)
	{
		return GetPublicKeyTagFromFile(strFullPathOpenKey, dev_charp_corporate_netco_dll.Extensions.Base64Decode("TW9kdWx1cw=="));
	}
	/// <summary>
	///    Вычитываем открытый ключ для получателя из файла
	/// </summary>
	/// <param name="strFullPathOpenKey"> путь к файлу с ключом</param>
	private byte[] GetReceiverPublicModulus(string strFullPathOpenKey)
	{
		byte[] aReceiverPublicModYBytes = new byte[1];

		//Тег <Modulus>
		string ModulusTagValue = GetReceiverModulusTag(strFullPathOpenKey);
		try
		{
			aReceiverPublicModYBytes = Convert.FromBase64String(ModulusTagValue);
		}
		catch(Exception)
		{
			MessageOnError(dev_charp_corporate_netco_dll.Extensions.Base64Decode("0J3QtdC00L7RgdGC0YPQv9C90L7QtSDRg9C60LDQt9Cw0L3QvdC+0LUg0LfQvdCw0YfQtdC90LjQtSE="));
		}
		return aReceiverPublicModYBytes;
	}
	/// <summary>
	///    Получить открытый ключ из имени ключа
	/// </summary>
	/// <param name="KeyId_in"> имя ключа с текстом ключа</param>
	private byte[] GetInternalPublicModulus(string KeyId_in)
	{
		byte[] PublicYBytes = new byte[1];

		//Тег <Modulus>
		string ModulusTagValue = GetTagFromFile(KeyId_in, dev_charp_corporate_netco_dll.Extensions.Base64Decode("TW9kdWx1cw=="));
		try
		{
			PublicYBytes = Convert.FromBase64String(ModulusTagValue);
		}
		catch(Exception)
		{
			MessageOnError(dev_charp_corporate_netco_dll.Extensions.Base64Decode("0J3QtdC00L7RgdGC0YPQv9C90L7QtSDRg9C60LDQt9Cw0L3QvdC+0LUg0LfQvdCw0YfQtdC90LjQtSE="));
		}
		return PublicYBytes;
	}

	private string GetPublicKeyTagFromFile(string strKeyId, string strTagName)
	{
		string strInternal;
		if (strKeyId.IndexOf(strOpen) >= 0)
			strInternal = File.ReadAllText(strKeyId);
		else
			strInternal = File.ReadAllText(strOpen + strKeyId);

		return GetTagFromFile(strInternal, strTagName);
	}

	private string GetTagFromFile(string strInternal, string strTagName)
	{
		strInternal = strInternal.Replace("\r\n", "\n").Replace('\n', ' ').Replace("\n", string.Empty);

		string strStartTag = "<" + strTagName + ">";
		string strEndTag = "</" + strTagName + ">";
		int iStartTag = strInternal.IndexOf(strStartTag);
		int iEndTag = strInternal.IndexOf(strEndTag);

		string strTagValue = string.Empty;
		if (iStartTag >= 0 && 
(iEndTag - iStartTag) > 100)
			strTagValue = strInternal.Substring(iStartTag + strStartTag.Length, iEndTag - (iStartTag + strStartTag.Length));

		return strTagValue;
	}
}
#endregion
