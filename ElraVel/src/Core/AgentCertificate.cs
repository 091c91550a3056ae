namespace ElraVel.Core;

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ElraVel.Engine;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Serilog;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

/// <summary>
/// This agent's own TLS certificate for incoming sessions: self-signed under the name viewers
/// expect (<see cref="CertificatePinning.SelfSignedName"/>), made once and kept in the machine
/// store. Its thumbprint is published with the host's inventory so that viewers can pin it.
/// </summary>
public static class AgentCertificate
{
 private const string SignatureAlgorithm = "SHA256WITHRSA";
 private static readonly string Subject = "CN=" + CertificatePinning.SelfSignedName;
 private static readonly object Gate = new();
 private static X509Certificate2? _current;

 /// <summary>The certificate from the machine store, made and stored on first use.</summary>
 public static X509Certificate2 Current
 {
  get
  {
   lock (Gate)
   {
    return _current ??= FromStore() ?? Create();
   }
  }
 }

 private static X509Certificate2? FromStore()
 {
  using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
  store.Open(OpenFlags.ReadOnly);
  return store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, Subject, false)
   .Cast<X509Certificate2>()
   .Where(certificate => certificate.HasPrivateKey && certificate.NotAfter > DateTime.Now)
   .OrderByDescending(certificate => certificate.NotAfter)
   .FirstOrDefault();
 }

 /// <summary>
 /// Makes the certificate with BouncyCastle (Mono has no CertificateRequest) and brings it in
 /// as a PFX protected with 3DES/SHA1, which both Windows and Mono read.
 /// </summary>
 private static X509Certificate2 Create()
 {
  var random = new SecureRandom();
  var generator = new RsaKeyPairGenerator();
  generator.Init(new KeyGenerationParameters(random, 2048));
  AsymmetricCipherKeyPair keys = generator.GenerateKeyPair();

  var name = new X509Name(Subject);
  var builder = new X509V3CertificateGenerator();
  builder.SetSerialNumber(new BigInteger(128, random));
  builder.SetIssuerDN(name);
  builder.SetSubjectDN(name);
  builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
  builder.SetNotAfter(DateTime.UtcNow.AddYears(10));
  builder.SetPublicKey(keys.Public);
  Org.BouncyCastle.X509.X509Certificate issued = builder.Generate(new Asn1SignatureFactory(SignatureAlgorithm, keys.Private, random));

  Pkcs12Store pfx = new Pkcs12StoreBuilder()
   .SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
   .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
   .Build();
  pfx.SetKeyEntry(CertificatePinning.SelfSignedName, new AsymmetricKeyEntry(keys.Private),
   new[] { new X509CertificateEntry(issued) });
  string password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
  using var buffer = new MemoryStream();
  pfx.Save(buffer, password.ToCharArray(), random);

  var certificate = new X509Certificate2(buffer.ToArray(), password,
   X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
  try
  {
   using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
   store.Open(OpenFlags.ReadWrite);
   store.Add(certificate);
   if (Type.GetType("Mono.Runtime") != null)
   {
    KeepKeyForMono(issued, certificate);
   }

   Log.Information("Made this agent's session certificate {Thumbprint}.", certificate.Thumbprint);
  }
  catch (Exception ex)
  {
   Log.Warning(ex, "The session certificate could not be kept in the machine store; it serves this run only.");
  }

  return certificate;
 }

 /// <summary>
 /// Windows keeps the private key with the stored certificate (PersistKeySet). Mono's store keeps
 /// the certificate alone and looks for its key in the machine key container named by the
 /// certificate's hash: the hex of the hash of its signed part, taken with the signature's own
 /// algorithm (SHA-256 here). So the key is put there too.
 /// </summary>
 private static void KeepKeyForMono(Org.BouncyCastle.X509.X509Certificate issued, X509Certificate2 certificate)
 {
  byte[] hash = DigestUtilities.CalculateDigest("SHA256", issued.GetTbsCertificate());
  var container = new CspParameters
  {
   KeyContainerName = Convert.ToHexString(hash),
   Flags = CspProviderFlags.UseMachineKeyStore,
  };
  using var key = new RSACryptoServiceProvider(container);
  key.ImportParameters(((RSA)certificate.PrivateKey).ExportParameters(true));
  key.PersistKeyInCsp = true;
 }
}
