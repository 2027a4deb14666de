/*
 * Licences travel as signed text. Sign writes a LicenseInfo as compact JSON, signs those bytes
 * with ECDSA over SHA-256, and joins the base64 of JSON and signature with a dot between the Begin
 * and End lines. Read reverses this: it checks the signature against the given or built-in public
 * key, then parses the JSON and checks the product. Verify runs Read, then checks the machine ID
 * and the expiry date.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AntennaCore.Licensing;

/// <summary>A licence: signed by the issuer, and for one machine, given by its ID.</summary>
public sealed record LicenseInfo
{
    public string Product { get; init; } = LicenseKeys.Product;
    public string Edition { get; init; } = "Full";
    public required string Name { get; init; }
    public required string Email { get; init; }
    public required string MachineId { get; init; }
    public required DateOnly Issued { get; init; }
    /// <summary>Null: never.</summary>
    public DateOnly? Expires { get; init; }
}

public sealed class LicenseException(string message) : Exception(message);

public static class LicenseKeys
{
    public const string Product = "LWRFStudio";
    public const string Contact = "https://licensing.example/contact";
    /// <summary>The order page, with the product filled in.</summary>
    public const string OrderUrl = "https://licensing.example/order?product=LWRFStudio";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public const string Begin = "-----BEGIN GARRETEC RF STUDIO LICENCE-----";
    public const string End = "-----END GARRETEC RF STUDIO LICENCE-----";
    /// <summary>The public half of the key that licences are signed with.</summary>
    public const string ZalritecPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZKs2WNQw2I3o6ffoadGGnt0RVOuvka0xCIAv2679RayMojz27B7YYatmTXb2U1a3X3FulHVcXYIx0RQTSaDl/w==";

    public static string Sign(LicenseInfo info, ECDsa privateKey)
    {
        // The signature covers these exact bytes, and Read checks the same bytes before parsing,
        // so the JSON need not round-trip exactly.
        var json = JsonSerializer.SerializeToUtf8Bytes(info, Json);
        var signature = privateKey.SignData(json, HashAlgorithmName.SHA256);
        var text = Convert.ToBase64String(json) + "." + Convert.ToBase64String(signature);
        var sb = new StringBuilder().AppendLine(Begin);
        // Lines of 64 characters: a 150-character text gives lines of 64, 64 and 22. Read drops
        // all whitespace, so these breaks do not matter.
        for (int i = 0; i < text.Length; i += 64) sb.AppendLine(text.Substring(i, Math.Min(64, text.Length - i)));
        return sb.AppendLine(End).ToString();
    }

    public static LicenseInfo Verify(string text, string machineId, DateOnly today, string? publicKey = null)
    {
        var info = Read(text, publicKey);
        // Both IDs pass through Normalize, so "abcd-efgh" matches "ABCDEFGH".
        if (Normalize(info.MachineId) != Normalize(machineId))
            throw new LicenseException(
                $"This licence is for the PC with ID {info.MachineId}, but this PC is {machineId}. " +
                $"Ask for a licence for this PC with the contact form at {Contact}.");
        // The expiry day itself still passes; the check fails from the next day. A null Expires
        // always passes.
        if (info.Expires is { } x && today > x)
            throw new LicenseException(
                $"This licence expired on {x:yyyy-MM-dd}. Use the contact form at {Contact} to renew it.");
        return info;
    }

    public static LicenseInfo Read(string text, string? publicKey = null)
    {
        // Base64 has no dots, so a whole licence splits into exactly two parts.
        var parts = string.Concat(text.Replace(Begin, "").Replace(End, "").Where(c => !char.IsWhiteSpace(c))).Split('.');
        if (parts.Length != 2) throw new LicenseException("This is not an GARRETEC RF Studio licence.");
        byte[] json, signature;
        try { json = Convert.FromBase64String(parts[0]); signature = Convert.FromBase64String(parts[1]); }
        catch (FormatException) { throw new LicenseException("The licence text is damaged: copy all of it, including the BEGIN and END lines."); }

        using var ecdsa = ECDsa.Create();
        // A caller-given key replaces the built-in one; either is base64 SubjectPublicKeyInfo.
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey ?? ZalritecPublicKey), out _);
        if (!ecdsa.VerifyData(json, signature, HashAlgorithmName.SHA256))
            throw new LicenseException("The licence is not valid: it was changed, or it was not issued by Zalritec AS.");
        LicenseInfo info;
        // JSON "null" deserialises to null; it is turned into a JsonException so that it gets the
        // same message.
        try { info = JsonSerializer.Deserialize<LicenseInfo>(json, Json) ?? throw new JsonException(); }
        catch (JsonException) { throw new LicenseException("The licence content cannot be read."); }
        // Product is checked only after the signature, so it comes from signed content.
        if (info.Product != Product) throw new LicenseException("This licence is for another product.");
        return info;
    }

    /// <summary>
    /// Drops separators and case, keeping only letters and digits.
    /// </summary>
    private static string Normalize(string id) => new string(id.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
}
