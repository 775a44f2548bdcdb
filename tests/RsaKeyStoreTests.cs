using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

/// <summary>
/// RsaKeyStore's key files and envelopes, with AesCipher and KeyValueStore.
/// </summary>
public class RsaKeyStoreTests
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(TestHost.Folder, Guid.NewGuid().ToString("N"))).FullName + "/";
    private readonly List<string> errors = new List<string>();
    private readonly RsaKeyStore store = new RsaKeyStore();

    public RsaKeyStoreTests()
    {
        store.SetPrimaryDirectory(folder);
        store.SetStatusCallback((isError, text) => { if (isError) errors.Add(text); });
    }

    private string PrivateKey(string name)
    {
        return File.ReadAllText(folder + name + dev_charp_corporate_netco_dll.Extensions.Base64Decode("LnByaXZhdGUua2V5"));
    }

    /// <summary>
    /// An envelope as SealMessage builds its data: the RSA-encrypted AES key and IV, then the AES
    /// data of the text, in base64, under the field names OpenEnvelope reads.
    /// </summary>
    private string Envelope(string receiver, string text, byte[] deploymentKey)
    {
        AesCipher cipher = new AesCipher();
        byte[] key;
        byte[] iv;
        byte[] data;
        cipher.GenerateKey(out key, out iv);
        cipher.SetDeploymentKey(deploymentKey);
        cipher.SetSessionKey(key, iv);
        cipher.Encrypt(77621u, Encoding.Unicode.GetBytes(text), out data);
        List<byte> sealedData = new List<byte>(store.RsaEncryptBytes(Concat(key, iv), PrivateKey(receiver)));
        sealedData.AddRange(data);
        return StringTable.Get(779162642) + "sender\r\n" + StringTable.Get(779162650) + Convert.ToBase64String(sealedData.ToArray()) + "\r\n";
    }

    private static byte[] Concat(byte[] first, byte[] second)
    {
        List<byte> all = new List<byte>(first);
        all.AddRange(second);
        return all.ToArray();
    }

    [Fact]
    public void GeneratedKeyPairIsSeenAndDeleted()
    {
        store.GenerateKeyPair("pair");

        Assert.True(store.KeyFilesExist("pair"));
        Assert.True(store.PrimaryKeyFileExists("pair"));
        Assert.False(store.KeyFilesExist("other"));

        store.DeleteKeyFiles("pair");

        Assert.False(store.KeyFilesExist("pair"));
        Assert.False(store.PrimaryKeyFileExists("pair"));
    }

    [Fact]
    public void RsaBytesComeBackWithTheGeneratedKey()
    {
        store.GenerateKeyPair("rsa");
        byte[] input = { 1, 2, 3, 250 };

        byte[] encrypted = store.RsaEncryptBytes(input, PrivateKey("rsa"));

        Assert.NotEqual(input, encrypted);
        Assert.Equal(input, store.RsaDecryptBytes(encrypted, PrivateKey("rsa")));
    }

    [Fact]
    public void SignBytesSignsWithThePrivateKeyFileOrReturnsNull()
    {
        store.GenerateKeyPair("signer");
        byte[] data = { 5, 6, 7 };

        byte[] signature = store.SignBytes("signer", data);

        RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
        rsa.FromXmlString(PrivateKey("signer"));
        Assert.True(rsa.VerifyHash(new SHA1Managed().ComputeHash(data), CryptoConfig.MapNameToOID("SHA1"), signature));
        Assert.Null(store.SignBytes("nobody", data));
    }

    [Fact]
    public void OpenEnvelopeReturnsTheSealedText()
    {
        store.GenerateKeyPair("receiver");
        string envelope = Envelope("receiver", "sealed text", new byte[16]);
        string sender;

        Assert.Equal("sealed text", store.OpenEnvelope("receiver", envelope, out sender, false));
        Assert.Equal("sender", sender);
        Assert.Equal("sender", store.ParseEnvelopeField(envelope, StringTable.Get(779162642)));
        Assert.Empty(errors);
    }

    [Fact]
    public void EnvelopesThatCannotBeOpenedAreReportedAndGiveNothing()
    {
        store.GenerateKeyPair("receiver");
        string envelope = Envelope("receiver", "sealed text", new byte[16]);
        string otherDeployment = Envelope("receiver", "sealed text", new byte[] { 9, 9, 9, 9, 9, 9, 9, 9, 9, 9, 9, 9, 9, 9, 9, 9 });
        string sender;

        byte[] data = Convert.FromBase64String(store.ParseEnvelopeField(envelope, StringTable.Get(779162650)));
        data[5] ^= 0xFF;
        string damaged = StringTable.Get(779162650) + Convert.ToBase64String(data);

        Assert.Equal(string.Empty, store.OpenEnvelope("nobody", envelope, out sender, false));
        Assert.Equal(string.Empty, store.OpenEnvelope("receiver", string.Empty, out sender, false));
        Assert.Equal(string.Empty, store.ParseEnvelopeField(string.Empty, StringTable.Get(779162642)));
        Assert.Equal(string.Empty, store.OpenEnvelope("receiver", StringTable.Get(779162650) + "not base64!", out sender, false));
        Assert.Equal(string.Empty, store.OpenEnvelope("receiver", damaged, out sender, false));
        Assert.Equal(string.Empty, store.OpenEnvelope("receiver", StringTable.Get(779162650) + Convert.ToBase64String(new byte[10]), out sender, false));
        Assert.Equal(6, errors.Count);
        Assert.NotEqual("sealed text", store.OpenEnvelope("receiver", otherDeployment, out sender, false));
    }

    [Fact]
    public void SealMessageSealsForAnInternalKeyAndNothingForAnUnknownReceiver()
    {
        store.GenerateKeyPair("k3");
        RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
        rsa.FromXmlString(PrivateKey("k3"));
        string modulus = Convert.ToBase64String(rsa.ExportParameters(false).Modulus);
        byte[] sealedData;

        store.SealMessage("k3", "QCNpbnRlcm5hbA==<TW9kdWx1cw==>" + modulus + "</TW9kdWx1cw==>", "secret words", false, true, out sealedData);

        byte[] keys = rsa.Decrypt(sealedData.Take(128).ToArray(), false);
        AesCipher cipher = new AesCipher();
        cipher.SetSessionKey(keys.Take(16).ToArray(), keys.Skip(16).ToArray());
        byte[] text;
        cipher.Decrypt(77621u, sealedData.Skip(128).ToArray(), out text);
        Assert.Equal("secret words", Encoding.Unicode.GetString(text));
        Assert.Equal(string.Empty, store.SealMessage("k3", "nobody", "secret words", false, false, out sealedData));
    }
}
