/*
 * Pairs this client with a GameStream host by PIN. It first makes a new RSA-2048 self-signed
 * identity, then walks the host's pair phases over plain HTTP; StepAsync checks each reply for
 * status 200 and paired="1". SHA-256 of a random salt and the PIN gives an AES-128 key, used in
 * ECB mode to exchange challenges. The host's answer is checked against a hash over the client
 * challenge, the host certificate's signature and a secret the host signs, and the client answers
 * the same way. The last phase goes over HTTPS through GameStreamClient's openssl path using the
 * new identity, which CertPem and KeyPem then hold.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

namespace Quavimex.Client.Streaming.GameStream;

/// <summary>
/// Pareamento por PIN com o host GameStream (HTTP 47989): cria a identidade deste cliente e
/// troca desafios cifrados com a chave derivada do salt e do PIN.
/// </summary>
public sealed class GameStreamPairing
{
    /// <summary>
    /// Both are replaced on every PairAsync call, even one that returns false, so they always hold
    /// the last attempt's identity.
    /// </summary>
    public string CertPem { get; private set; } = "";
    public string KeyPem { get; private set; } = "";

    public async Task<bool> PairAsync(string address, string pin, string deviceName, IProgress<string> progress, CancellationToken ct)
    {
        using var rsa = RSA.Create(2048);
        // The certificate is valid from one day before now until twenty years ahead.
        using var cert = new CertificateRequest("CN=" + deviceName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
        CertPem = cert.ExportCertificatePem();
        KeyPem = rsa.ExportPkcs8PrivateKeyPem();

        // getservercert waits on a real host until the PIN is typed there, so no short timeout.
        using var http = new HttpClient { BaseAddress = new Uri($"http://{address}:{GameStreamClient.HttpPort}"), Timeout = Timeout.InfiniteTimeSpan };
        // Returns the parsed root when the host answers paired="1". A refusal returns null after
        // logging the phase name before '=' (for example "clientchallenge"). A non-200 status
        // throws from CheckStatus instead.
        async Task<XElement?> StepAsync(string phase)
        {
            var root = GameStreamClient.CheckStatus(XElement.Parse(await http.GetStringAsync(
                GameStreamClient.Query("pair", $"devicename={Uri.EscapeDataString(deviceName)}&updateState=1&{phase}"), ct)));
            if ((string?)root.Element("paired") == "1") return root;
            Log.Warn($"pareamento com {address}: o host recusou ({phase.Split('=')[0]})");
            return null;
        }

        var salt = RandomNumberGenerator.GetBytes(16);
        using var aes = Aes.Create();
        // The AES-128 key is the first 16 bytes of SHA-256 over the salt followed by the PIN's
        // UTF-8 bytes.
        aes.Key = SHA256.HashData([.. salt, .. Encoding.UTF8.GetBytes(pin)])[..16];

        progress.Report("pedindo o certificado do host");
        var x = await StepAsync($"phrase=getservercert&salt={Hex(salt)}&clientcert={Hex(Encoding.UTF8.GetBytes(CertPem))}");
        if (x is null) return false;
        // plaincert is the host's PEM certificate encoded as hex.
        using var hostCert = X509Certificate2.CreateFromPem(Encoding.UTF8.GetString(Convert.FromHexString((string)x.Element("plaincert")!)));

        progress.Report("trocando desafios");
        var clientChallenge = RandomNumberGenerator.GetBytes(16);
        // ECB with no padding needs whole 16-byte blocks; the 16-byte challenge is exactly one
        // block.
        x = await StepAsync("clientchallenge=" + Hex(aes.EncryptEcb(clientChallenge, PaddingMode.None)));
        if (x is null) return false;
        // The decrypted reply is read as bytes 0 to 31 for the host's hash and bytes 32 to 47 for
        // the host's challenge.
        var answer = aes.DecryptEcb(Convert.FromHexString((string)x.Element("challengeresponse")!), PaddingMode.None);
        var hostHash = answer[..32];
        var hostChallenge = answer[32..48];

        var clientSecret = RandomNumberGenerator.GetBytes(16);
        // A SHA-256 hash is 32 bytes, which is two AES blocks, so it encrypts with no padding.
        var ourHash = SHA256.HashData([.. hostChallenge, .. Signature(cert), .. clientSecret]);
        x = await StepAsync("serverchallengeresp=" + Hex(aes.EncryptEcb(ourHash, PaddingMode.None)));
        if (x is null) return false;

        progress.Report("conferindo o segredo do host");
        // pairingsecret holds the host's 16-byte secret followed by its signature over that
        // secret, checked with the host certificate's public key.
        var pairing = Convert.FromHexString((string)x.Element("pairingsecret")!);
        var hostSecret = pairing[..16];
        using var hostKey = hostCert.GetRSAPublicKey()!;
        var signed = hostKey.VerifyData(hostSecret, pairing[16..], HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // With another PIN the host's hash decrypts to garbage, so it can't match ours.
        if (!signed || !SHA256.HashData([.. clientChallenge, .. Signature(hostCert), .. hostSecret]).SequenceEqual(hostHash))
        {
            Log.Warn($"pareamento com {address}: a resposta do host não confere (PIN errado?)");
            // On a mismatch an unpair request is sent; only HttpRequestException from that call is
            // swallowed.
            try { await http.GetAsync(GameStreamClient.Query("unpair"), ct); } catch (HttpRequestException) { /* melhor esforço */ }
            return false;
        }

        progress.Report("enviando o segredo do cliente");
        // The client secret is sent followed by its RSA-SHA256 PKCS#1 signature, made with the new
        // key.
        x = await StepAsync("clientpairingsecret=" + Hex([.. clientSecret, .. rsa.SignData(clientSecret, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)]));
        if (x is null) return false;

        progress.Report("confirmando pelo canal seguro");
        // openssl reads the new identity from files; they live only for this request.
        var certPath = Path.GetTempFileName();
        var keyPath = Path.GetTempFileName();
        try
        {
            await File.WriteAllTextAsync(certPath, CertPem, ct);
            await File.WriteAllTextAsync(keyPath, KeyPem, ct);
            var root = await GameStreamClient.GetViaOpensslAsync(address,
                GameStreamClient.Query("pair", $"devicename={Uri.EscapeDataString(deviceName)}&updateState=1&phrase=pairchallenge"),
                certPath, keyPath, EmbeddedStreamHost.LocateOpenssl(), ct);
            // GetViaOpensslAsync has already required status 200, so success here depends only on
            // paired="1".
            var ok = (string?)root.Element("paired") == "1";
            Log.Info(ok ? $"pareado com {address}" : $"pareamento com {address}: pairchallenge recusado");
            return ok;
        }
        finally
        {
            File.Delete(certPath);
            File.Delete(keyPath);
        }
    }

    private static string Hex(byte[] data) => Convert.ToHexString(data);

    /// <summary>The signature value of a certificate, which the pairing hashes mix in.</summary>
    private static byte[] Signature(X509Certificate2 cert)
    {
        // Reads the outer certificate SEQUENCE, skips tbsCertificate and signatureAlgorithm, and
        // returns the signatureValue bytes, discarding the unused-bits count.
        var seq = new AsnReader(cert.RawData, AsnEncodingRules.DER).ReadSequence();
        seq.ReadEncodedValue(); // tbsCertificate
        seq.ReadEncodedValue(); // signatureAlgorithm
        return seq.ReadBitString(out _);
    }
}
