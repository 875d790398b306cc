/*
 * Builds a DER CMS SignedData that embeds the content, the signer certificate and one SignerInfo
 * whose signature covers the CAdES-BES signed attributes. Build first calls
 * EncodeSignedAttributes, passes those bytes to the caller's signing callback, and then wraps the
 * attributes and the returned signature in the ContentInfo. WriteAlgorithmId is shared by both
 * methods, and the signer is identified by issuer and serial. The digest algorithm, the
 * messageDigest hash and the certHash all use SHA-256.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DaldaRia.Core.SmartCard;

public static class CadesBuilder
{
    const string pkcs7Data = "1.2.840.113549.1.7.1";
    const string pkcs7SignedData = "1.2.840.113549.1.7.2";
    const string oidContentType = "1.2.840.113549.1.9.3";
    const string oidMessageDigest = "1.2.840.113549.1.9.4";
    const string oidSigningTime = "1.2.840.113549.1.9.5";
    const string oidEssCertIdV2 = "1.2.840.113549.1.9.16.2.47";
    const string oidSha256 = "2.16.840.1.101.3.4.2.1";
    const string oidRsaEncryption = "1.2.840.113549.1.1.1";

    /// <summary>
    /// Builds a CMS <c>SignedData</c> <c>ContentInfo</c> (DER) containing
    /// <paramref name="content" /> as an attached-data signature.
    /// <paramref name="signRaw" /> is called once, with the DER-encoded
    /// <c>SET OF</c> attributes block; it must return the raw
    /// RSASSA-PKCS1-v1_5 signature over that block.
    /// </summary>
    public static byte[] Build(byte[] content, X509Certificate2 cert, Func<byte[], byte[]> signRaw,
        DateTimeOffset? signingTime = null)
    {
        // The attributes are encoded once, and the same bytes are both signed and embedded below,
        // so nothing may re-encode them in between. Without a signingTime argument the current UTC
        // time is used.
        var signedAttrs = EncodeSignedAttributes(content, cert, signingTime ?? DateTimeOffset.UtcNow);
        var rawSignature = signRaw(signedAttrs);

        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(pkcs7SignedData);
            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            {
                using (writer.PushSequence())
                {
                    // SignedData version 1 is the value RFC 5652 uses when every SignerInfo uses
                    // issuerAndSerialNumber and the content type is id-data.
                    writer.WriteInteger(1);
                    using (writer.PushSetOf())
                    {
                        WriteAlgorithmId(writer, oidSha256);
                    }

                    using (writer.PushSequence())
                    {
                        writer.WriteObjectIdentifier(pkcs7Data);
                        // The explicit [0] around the OCTET STRING embeds the content itself,
                        // which makes this an attached signature; the same bytes are hashed into
                        // the messageDigest attribute.
                        using (writer.PushSequence(
                                   new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                        {
                            writer.WriteOctetString(content);
                        }
                    }

                    // The certificates field is implicitly tagged [0]; cert.RawData is already a
                    // complete DER Certificate, so it is written unchanged.
                    using (writer.PushSetOf(
                               new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                    {
                        writer.WriteEncodedValue(cert.RawData);
                    }

                    using (writer.PushSetOf())
                    {
                        using (writer.PushSequence())
                        {
                            // SignerInfo version 1 matches the IssuerAndSerialNumber signer
                            // identifier written next.
                            writer.WriteInteger(1);

                            // sid: IssuerAndSerialNumber
                            WriteIssuerSerial(writer, cert);

                            WriteAlgorithmId(writer, oidSha256);

                            // The attributes were encoded as "SET OF" for
                            // DER canonical ordering (RFC 5652 §5.4);
                            // embedded as signedAttrs, the tag byte flips
                            // to IMPLICIT [0].
                            var implicitAttrs = (byte[])signedAttrs.Clone();
                            // Only the outer tag byte differs, while the length and contents stay
                            // the same; cloning keeps signedAttrs identical to the bytes that were
                            // signed.
                            implicitAttrs[0] = 0xA0;
                            writer.WriteEncodedValue(implicitAttrs);

                            // rsaEncryption is combined with the SHA-256 digest algorithm above to
                            // verify rawSignature.
                            WriteAlgorithmId(writer, oidRsaEncryption);
                            writer.WriteOctetString(rawSignature);
                        }
                    }
                }
            }
        }

        return writer.Encode();
    }

    /// <summary>
    /// DER-encodes the CAdES-BES signed attributes (RFC 5652 §5.3 + RFC 5035
    /// §3): contentType, signingTime, messageDigest and the essCertIDv2
    /// binding the signing certificate.
    /// </summary>
    public static byte[] EncodeSignedAttributes(byte[] content, X509Certificate2 cert,
        DateTimeOffset signingTime)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        // The elements are written in a fixed order, but the DER writer sorts SET OF contents when
        // the set closes, so the encoded order may differ from the order written.
        using (writer.PushSetOf())
        {
            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier(oidContentType);
                using (writer.PushSetOf())
                {
                    writer.WriteObjectIdentifier(pkcs7Data);
                }
            }

            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier(oidSigningTime);
                using (writer.PushSetOf())
                {
                    // The value is converted to UTC so the UTCTime ends in Z whatever offset was
                    // passed in; UTCTime carries only a two-digit year.
                    writer.WriteUtcTime(signingTime.ToUniversalTime());
                }
            }

            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier(oidMessageDigest);
                using (writer.PushSetOf())
                {
                    // This is the SHA-256 of the content exactly as Build embeds it in
                    // encapContentInfo.
                    writer.WriteOctetString(SHA256.HashData(content));
                }
            }

            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier(oidEssCertIdV2);
                using (writer.PushSetOf())
                {
                    // These are SigningCertificateV2, then its certs SEQUENCE OF, then a single
                    // ESSCertIDv2; hashAlgorithm is omitted because SHA-256 is its default.
                    using (writer.PushSequence())
                    {
                        using (writer.PushSequence())
                        {
                            using (writer.PushSequence())
                            {
                                // certHash is SHA-256 over the full DER certificate.
                                writer.WriteOctetString(SHA256.HashData(cert.RawData));
                                using (writer.PushSequence())
                                {
                                    // issuer: GeneralNames { [4] directoryName }
                                    using (writer.PushSequence())
                                    {
                                        // Name is a CHOICE, so the [4] directoryName tag is
                                        // explicit and wraps the issuer's raw DER Name.
                                        using (writer.PushSequence(
                                                   new Asn1Tag(TagClass.ContextSpecific, 4, true)))
                                        {
                                            writer.WriteEncodedValue(cert.IssuerName.RawData);
                                        }
                                    }

                                    writer.WriteInteger(cert.SerialNumberBytes.Span);
                                }
                            }
                        }
                    }
                }
            }
        }

        return writer.Encode();
    }

    static void WriteAlgorithmId(AsnWriter writer, string oid)
    {
        // This is an AlgorithmIdentifier with explicit NULL parameters, used for both SHA-256 and
        // rsaEncryption.
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(oid);
            writer.WriteNull();
        }
    }

    static void WriteIssuerSerial(AsnWriter writer, X509Certificate2 cert)
    {
        // IssuerAndSerialNumber holds the raw issuer Name followed by the serial integer, the same
        // pair that essCertIDv2 carries with the issuer inside GeneralNames.
        using (writer.PushSequence())
        {
            writer.WriteEncodedValue(cert.IssuerName.RawData);
            writer.WriteInteger(cert.SerialNumberBytes.Span);
        }
    }
}
