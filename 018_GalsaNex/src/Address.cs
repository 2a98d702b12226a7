/*
 * Builds relative case paths from a top folder, an optional region folder, any number of middle
 * folders and a file name, and compares them by value. Format joins the parts with a given
 * separator, so ToString uses the platform separator and ToCasePath always uses '/'. GetDirectory
 * runs the same checks and join but stops before the file name. An address built with addRegion
 * true cannot be turned into a path until Complete supplies the region, because both path builders
 * throw while RegionFolder is empty. Equality and hashing cover every part except AddRegion.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json.Serialization;

namespace GalsaNex;

public struct Address : IEquatable<Address> {
	[JsonConstructor]
	public Address(TopFolder topFolder, string regionFolder, string[] middleFolders, string fileName) {
		TopFolder = topFolder;
		RegionFolder = regionFolder;
		MiddleFolders = middleFolders;
		FileName = fileName;
		AddRegion = false;
	}

	public Address(TopFolder topFolder, string regionFolder, string fileName) {
		TopFolder = topFolder;
		RegionFolder = regionFolder;
		MiddleFolders = [];
		FileName = fileName;
		AddRegion = false;
	}

	public Address(TopFolder topFolder, string[] middleFolders, string fileName) {
		TopFolder = topFolder;
		RegionFolder = string.Empty;
		MiddleFolders = middleFolders;
		FileName = fileName;
		AddRegion = false;
	}

	/// <summary>
	/// The only constructor that can set AddRegion; the region itself stays empty for Complete to
	/// fill later.
	/// </summary>
	public Address(TopFolder topFolder, string fileName, bool addRegion) {
		TopFolder = topFolder;
		RegionFolder = string.Empty;
		MiddleFolders = [];
		FileName = fileName;
		AddRegion = addRegion;
	}

	public Address(TopFolder topFolder, string fileName) {
		TopFolder = topFolder;
		RegionFolder = string.Empty;
		MiddleFolders = [];
		FileName = fileName;
		AddRegion = false;
	}

	public TopFolder TopFolder { get; set; }
	public string RegionFolder { get; set; }
	public string[] MiddleFolders { get; set; }
	public string FileName { get; set; }
	public bool AddRegion { get; set; }

	/// <summary>
	/// Some addresses are only half set and are completed by certain read functions with the proper addresses
	/// </summary>
	/// <param name="toComplete"></param>
	public void Complete(string toComplete) {
		// Fills the region only when it is still empty and was asked for; otherwise the address is
		// left as is. Because Address is a struct, copies taken before this call keep the empty
		// region.
		if (string.IsNullOrEmpty(RegionFolder) && AddRegion) {RegionFolder = toComplete;}
	}

	public override readonly string ToString() => Format(Path.DirectorySeparatorChar);

	/// <summary>Slash-separated path, independent of the platform's directory
	/// separator, e.g. "0/U" everywhere.</summary>
	public readonly string ToCasePath() => Format('/');

	/// <summary>
	/// Example: TopFolder.Zero, region "r1", middle folders ["a"] and file "U" give "0/r1/a/U" with
	/// '/'. With no region and no middle folders, the same address gives "0/U". A null or empty
	/// MiddleFolders adds nothing.
	/// </summary>
	private readonly string Format(char separator) {
		if (string.IsNullOrEmpty(FileName)) {
			throw new Exception("FileName is undefined in Address instance");
		}
		if (TopFolder == TopFolder.undefined) {
			throw new Exception("TopFolder field is undefined in Address with FileName: " + FileName);
		}
		if (AddRegion && string.IsNullOrEmpty(RegionFolder)) {
			throw new Exception("RegionFolder was not defined in Address with AddRegion set to 'true'. FileName: " + FileName);
		}

		// Named members map to fixed lower-case or numeric folder names; any other value falls
		// back to the enum name.
		var topFolder = TopFolder switch {
			TopFolder.root => "root",
			TopFolder.system => "system",
			TopFolder.constant => "constant",
			TopFolder.Zero => "0",
			_ => TopFolder.ToString()
		};

		var finalString = new StringBuilder();
		finalString.Append(topFolder);
		if (!string.IsNullOrEmpty(RegionFolder)) {
			finalString.Append(separator);
			finalString.Append(RegionFolder);
		}

		if (MiddleFolders != null) {
			foreach (var folder in MiddleFolders) {
				finalString.Append(separator);
				finalString.Append(folder);
			}
		}

		finalString.Append(separator);
		finalString.Append(FileName);
		return finalString.ToString();
	}

	/// <summary>
	/// Gives the folder that holds the file, using the same checks and join as Format but without
	/// the last separator and the file name, so "0/r1/a/U" yields "0/r1/a".
	/// </summary>
	public readonly string GetDirectory() {
		if (string.IsNullOrEmpty(FileName)) {
			throw new Exception("FileName is undefined in Address instance");
		}
		if (TopFolder == TopFolder.undefined) {
			throw new Exception("TopFolder field is undefined in Address with FileName: " + FileName);
		}
		if (AddRegion && string.IsNullOrEmpty(RegionFolder)) {
			throw new Exception("RegionFolder was not defined in Address with AddRegion set to 'true'. FileName: " + FileName);
		}

		var topFolder = TopFolder switch {
			TopFolder.root => "root",
			TopFolder.system => "system",
			TopFolder.constant => "constant",
			TopFolder.Zero => "0",
			_ => TopFolder.ToString()
		};
		var separator = Path.DirectorySeparatorChar;

		var finalString = new StringBuilder();
		finalString.Append(topFolder);
		if (!string.IsNullOrEmpty(RegionFolder)) {
			finalString.Append(separator);
			finalString.Append(RegionFolder);
		}

		if (MiddleFolders != null && MiddleFolders.Length != 0) {
			foreach (var folder in MiddleFolders) {
				finalString.Append(separator);
				finalString.Append(folder);
			}
		}

		return finalString.ToString();
	}

	public readonly bool EqualTo(Address toTest) => Equals(toTest);

	public readonly bool Equals(Address other) {
		if (TopFolder != other.TopFolder) return false;
		if (RegionFolder != other.RegionFolder) return false;
		if (FileName != other.FileName) return false;
		// The same array, or two nulls, counts as equal. A null array and an empty one are unequal
		// here, although both format to the same path.
		if (ReferenceEquals(MiddleFolders, other.MiddleFolders)) return true;
		if (MiddleFolders == null || other.MiddleFolders == null) return false;
		if (MiddleFolders.Length != other.MiddleFolders.Length) return false;
		for (int i = 0; i < MiddleFolders.Length; i++) {
			if (MiddleFolders[i] != other.MiddleFolders[i]) return false;
		}
		return true;
	}

	public override readonly bool Equals(object obj) {
		if (obj is Address a) {
			return Equals(a);
		}
		return false;
	}

	public override readonly int GetHashCode() {
		var hashCode = new HashCode();
		hashCode.Add(TopFolder);
		hashCode.Add(RegionFolder);
		hashCode.Add(FileName);
		// The length is added before the elements and null adds -1, so the hash agrees with
		// Equals, which tells null from empty and compares the folders one by one.
		if (MiddleFolders != null) {
			hashCode.Add(MiddleFolders.Length);
			foreach (var folder in MiddleFolders) {
				hashCode.Add(folder);
			}
		} else {
			hashCode.Add(-1);
		}
		return hashCode.ToHashCode();
	}

	public static bool operator ==(Address left, Address right) {
		return left.Equals(right);
	}

	public static bool operator !=(Address left, Address right) {
		return !left.Equals(right);
	}
}
