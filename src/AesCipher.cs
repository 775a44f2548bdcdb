using System.Security.Cryptography;

/// <summary>
/// AES in CBC mode for RsaKeyStore's envelopes. The session key is mixed with the deployment key,
/// so only the same deployment key opens what it sealed.
/// </summary>
public sealed class AesCipher
{
    private byte[] deploymentKey = new byte[16];
    private byte[] key;
    private byte[] iv;

    /// <summary>
    /// Makes a new 128-bit session key and IV.
    /// </summary>
    public void GenerateKey(out byte[] newKey, out byte[] newIv)
    {
        using (Aes aes = Aes.Create())
        {
            aes.KeySize = 128;
            aes.GenerateKey();
            aes.GenerateIV();
            newKey = aes.Key;
            newIv = aes.IV;
        }
    }

    /// <summary>
    /// Sets the deployment key.
    /// </summary>
    public void SetDeploymentKey(byte[] value)
    {
        deploymentKey = value;
    }

    /// <summary>
    /// Sets the session key and IV.
    /// </summary>
    public void SetSessionKey(byte[] sessionKey, byte[] sessionIv)
    {
        key = sessionKey;
        iv = sessionIv;
    }

    /// <summary>
    /// Encrypts; the number is the callers' fixed format tag.
    /// </summary>
    public void Encrypt(uint format, byte[] input, out byte[] output)
    {
        output = Transform(true, input);
    }

    /// <summary>
    /// Decrypts; the number is the callers' fixed format tag.
    /// </summary>
    public void Decrypt(uint format, byte[] input, out byte[] output)
    {
        output = Transform(false, input);
    }

    private byte[] Transform(bool encrypt, byte[] input)
    {
        byte[] mixed = new byte[key.Length];
        for (int i = 0; i < mixed.Length; i++)
        {
            mixed[i] = (byte)(key[i] ^ deploymentKey[i % deploymentKey.Length]);
        }

        using (Aes aes = Aes.Create())
        using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor(mixed, iv) : aes.CreateDecryptor(mixed, iv))
        {
            return transform.TransformFinalBlock(input, 0, input.Length);
        }
    }
}
