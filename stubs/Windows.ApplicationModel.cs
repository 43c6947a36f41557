// Stand-in for the Windows Runtime's Windows.ApplicationModel package identity, which exists only on Windows.
// Package.Current is read from STORE_PACKAGE, a full name such as Synonex_1.2.0.0_x64__8wekyb3d8bbwe.
using System;
using System.Globalization;

namespace Windows.ApplicationModel;

public struct PackageVersion
{
    public ushort Major;
    public ushort Minor;
    public ushort Build;
    public ushort Revision;

    internal static PackageVersion Parse(string text)
    {
        ushort[] parts = Array.ConvertAll(text.Split('.'), s => ushort.Parse(s, CultureInfo.InvariantCulture));
        if (parts.Length != 4) throw new FormatException("Not a four-part version: " + text);
        return new PackageVersion { Major = parts[0], Minor = parts[1], Build = parts[2], Revision = parts[3] };
    }
}

/// <summary>
/// The Windows PackageId also carries FullName, Publisher, PublisherId, Architecture and
/// ResourceId, none of which this stub has.
/// </summary>
public sealed class PackageId
{
    public string Name { get; init; }
    public string FamilyName { get; init; }
    public PackageVersion Version { get; init; }
}

public sealed class Package
{
    public PackageId Id { get; init; }

    public static Package Current
    {
        get
        {
            string fullName = Environment.GetEnvironmentVariable("STORE_PACKAGE");
            if (string.IsNullOrEmpty(fullName)) throw new InvalidOperationException("The process has no package identity.");
            string[] parts = fullName.Split('_');
            return new Package { Id = new PackageId { Name = parts[0], FamilyName = parts[0] + "_" + parts[4], Version = PackageVersion.Parse(parts[1]) } };
        }
    }
}
