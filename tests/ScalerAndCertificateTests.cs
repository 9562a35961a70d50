/*
 * Checks that TextureScaler.scaleColor32 keeps the colour layout when resizing with point
 * filtering, and that CustomCertificateHandler refuses empty data and a self-signed certificate.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using UnityEngine;
using Xunit;

public class ScalerAndCertificateTests
{
    [Fact]
    public void TextureScalerKeepsTheColoursAtTheNewSize()
    {
        var red = new Color32(255, 0, 0, 255);
        var blue = new Color32(0, 0, 255, 255);
        // The 4 x 4 source has red in columns 0 and 1 and blue in columns 2 and 3 of every row.
        Color32[] src = Enumerable.Range(0, 16).Select(i => i % 4 < 2 ? red : blue).ToArray();

        Color32[] scaled = TextureScaler.scaleColor32(src, 4, 4, 8, 6, FilterMode.Point);

        Assert.Equal(48, scaled.Length);
        // Scaled to 8 x 6, row 5 column 0 lies in the red left half, and row 2 column 7 lies in
        // the blue right half.
        Assert.Equal(red, scaled[5 * 8 + 0]);
        Assert.Equal(blue, scaled[2 * 8 + 7]);
    }

    private class Probe : CustomCertificateHandler
    {
        /// <summary>
        /// ValidateCertificate is only reachable from a subclass, so Probe exposes it.
        /// </summary>
        public bool Check(byte[] data) => ValidateCertificate(data);
    }

    [Fact]
    public void CertificateHandlerRefusesEmptyAndSelfSigned()
    {
        using RSA key = RSA.Create(2048);
        var request = new CertificateRequest("CN=timeclock.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

        Assert.False(new Probe().Check(new byte[0]));
        Assert.False(new Probe().Check(cert.RawData));
    }
}
