/*
 * Runs ADNet against a temporary directory that is made for each test and deleted recursively in
 * Dispose. Every ADNet call returns an int status, which Is casts to ADRESPONSE so a failed
 * assertion shows a name. The helpers create scripts, read keys back as text, write input files,
 * read zips into name-to-text maps and build packages through CreateADPackageEx. The facts cover
 * instance counting, setting, removing and copying keys, caching, zipping, building and version
 * reading.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;
using static CADNet.ADNet.ADRESPONSE;

namespace CADNet.Tests;

public class ADNetTests : IDisposable
{
	private readonly ADNet ad = new();
	/// <summary>
	/// xUnit builds a new class instance for each test, so each test gets its own directory and
	/// ADNet.
	/// </summary>
	private readonly string dir = Directory.CreateTempSubdirectory("adnet").FullName;

	public void Dispose() => Directory.Delete(dir, true);

	private string PathOf(string name) => Path.Combine(dir, name);

	private static void Is(ADNet.ADRESPONSE expected, int code) =>
		Assert.Equal(expected, (ADNet.ADRESPONSE)code);

	private string NewScript(string name = "a.adx")
	{
		string script = PathOf(name);
		Is(ADFACTRY_NO_ERROR, ad.CreateADScript(script));
		return script;
	}

	/// <summary>
	/// The size caps how many characters come back, so a size of 3 turns "a b=c" into "a b".
	/// </summary>
	private string Text(string script, int key, int size = 260)
	{
		string text = "";
		Is(ADFACTRY_NO_ERROR, ad.GetADString(script, key, size, ref text));
		return text;
	}

	private string NewFile(string name, string text)
	{
		string path = PathOf(name);
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path, text);
		return path;
	}

	private static Dictionary<string, string> Entries(string zip)
	{
		using var archive = ZipFile.OpenRead(zip);
		// ToDictionary reads every entry while the archive is still open; a duplicate entry name
		// would throw.
		return archive.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
	}

	private (ADNet.ADRESPONSE, string) Build(string script, bool verifyOnly = false)
	{
		string text = "";
		// The 260-character buffer receives the package path on success, or the key number or path
		// that stopped the build.
		int code = ad.CreateADPackageEx(script, verifyOnly, 0, 0, 260, ref text);
		return ((ADNet.ADRESPONSE)code, text);
	}

	/// <summary>A script that builds a package of a zip holding one file.</summary>
	private string PackageScript(string exe)
	{
		// The zip holds a single entry, in.txt. ADK_PKGTYPE stays unset, and the build still
		// succeeds.
		string script = NewScript(), zip = PathOf("p.zip");
		Is(ADFACTRY_NO_ERROR, ad.ZIPByString(NewFile("in.txt", "in"), false, zip));
		// These return codes go unchecked; the builds that follow report any problem.
		ad.SetADString(script, Zip, zip);
		ad.SetADString(script, Exe, exe);
		return script;
	}

	/// <summary>
	/// Build results below rely on Zip, Exe and FrontEnd being keys 100, 101 and 102, and on Sign
	/// being 700.
	/// </summary>
	private const int Pkg = (int)ADNet.ADKEYDEF.ADK_PKGTYPE;
	private const int Zip = (int)ADNet.ADKEYDEF.ADK_ZIPFILENAME;
	private const int Exe = (int)ADNet.ADKEYDEF.ADK_EXEFILENAME;
	private const int FrontEnd = (int)ADNet.ADKEYDEF.ADK_CUSTOMFENAME;
	private const int Icon = (int)ADNet.ADKEYDEF.ADK_ICONFILENAME;
	private const int Sign = (int)ADNet.ADKEYDEF.ADK_SIGN;
	private const int User = (int)ADNet.ADKEYDEF.ADK_USERDEFFIRST;

	[Fact]
	public void InstancesAreNumberedAndCounted()
	{
		// No collection while the count is read, and no finalizer left pending to change it.
		Assert.True(GC.TryStartNoGCRegion(1 << 20));
		GC.WaitForPendingFinalizers();
		// InstanceCount is static, so only the change from this baseline is asserted.
		long before = ADNet.InstanceCount;
		var first = new ADNet();
		var second = new ADNet();
		var container = new Container();
		// Passing the container adds the new instance to it, which the Single check below
		// confirms.
		var third = new ADNet(container);

		// IDs are handed out one after another, each new instance taking the next number.
		Assert.Equal(first.InstanceID + 1, second.InstanceID);
		Assert.Equal(second.InstanceID + 1, third.InstanceID);
		Assert.Equal(before + 3, ADNet.InstanceCount);
		Assert.Same(third, container.Components.Cast<IComponent>().Single());

		// Dispose suppresses the finalizer, so it takes the instance off the count, once.
		container.Dispose();
		first.Dispose();
		// The second Dispose must not lower the count again.
		first.Dispose();
		// The count ends one above the baseline because second is never disposed.
		Assert.Equal(before + 1, ADNet.InstanceCount);
		GC.EndNoGCRegion();
	}

	[Fact]
	public void ScriptIsCreatedAndDeleted()
	{
		string script = NewScript();
		Assert.True(File.Exists(script));
		Is(ADFACTRY_NO_ERROR, ad.DeleteADScript(script));
		Assert.False(File.Exists(script));
	}

	[Fact]
	public void IntsAndStringsAreSetAndReadBack()
	{
		string script = NewScript();
		Is(ADFACTRY_NO_ERROR, ad.SetADInt(script, Pkg, 100));
		// The second write replaces the first, and the int reads back as decimal text.
		Is(ADFACTRY_NO_ERROR, ad.SetADInt(script, Pkg, 101));
		// A value holding a space and an '=' reads back whole.
		Is(ADFACTRY_NO_ERROR, ad.SetADString(script, User + 7, "a b=c"));

		Assert.Equal(101, ad.GetADInt(script, Pkg));
		Assert.Equal("101", Text(script, Pkg));
		Assert.Equal("a b=c", Text(script, User + 7));
		Assert.Equal("a b", Text(script, User + 7, 3));
		Is(ADFACTRY_NO_ERROR, ad.GetADStatus(script, User + 7));
		Is(ADFACTRY_KEY_NOT_PRESENT, ad.GetADStatus(script, Zip));
	}

	[Fact]
	public void OneKeyAndADefListAreRemoved()
	{
		string script = NewScript();
		// SetADInt works on string keys too, giving each of these keys the value 1.
		foreach (int key in new[] { Pkg, Zip, Exe, Icon, Sign, Sign + 6, User })
			ad.SetADInt(script, key, 1);

		Is(ADFACTRY_NO_ERROR, ad.RemoveADKey(script, Pkg));
		// A key list takes commas between single keys and inclusive ranges, so 700-799 removes
		// both Sign and Sign+6 and leaves only Exe and User.
		Is(ADFACTRY_NO_ERROR, ad.RemoveADKeyList(script, "100,103,700-799"));

		string add = "";
		ad.MakeADDString(script, 1000, ref add);
		Assert.Equal($"{Exe}=1\n{User}=1\n", add);
	}

	[Fact]
	public void CopyElementsReplacesTheListedKeys()
	{
		string source = NewScript("src.adx"), target = NewScript("dst.adx");
		ad.SetADString(source, Zip, "new.zip");
		ad.SetADString(source, Exe, "new.exe");
		ad.SetADString(source, User, "not copied");
		ad.SetADString(target, Zip, "old.zip");

		// User is not in 100-102 or 700, so it is not copied, and the target's old Zip value is
		// overwritten.
		Is(ADFACTRY_NO_ERROR, ad.CopyElements(source, target, "100-102,700"));

		Assert.Equal("new.zip", Text(target, Zip));
		Assert.Equal("new.exe", Text(target, Exe));
		Is(ADFACTRY_KEY_NOT_PRESENT, ad.GetADStatus(target, User));
	}

	[Fact]
	public void AddStringAndFileListTheElementsInKeyOrder()
	{
		string script = NewScript(), add = "", file = PathOf("a.add");
		ad.SetADString(script, User, "user");
		ad.SetADString(script, Zip, "z.zip");
		ad.SetADInt(script, Pkg, 0);

		Is(ADFACTRY_NO_ERROR, ad.MakeADDString(script, 1000, ref add));
		// Lines come out in ascending key order (0, 100, then User), whatever order the keys were
		// set in, and each line ends with a newline.
		Assert.Equal($"0=0\n100=z.zip\n{User}=user\n", add);
		Is(ADFACTRY_NO_ERROR, ad.MakeADDFile(script, file));
		Assert.Equal($"0=0\n100=z.zip\n{User}=user\n", File.ReadAllText(file));
	}

	[Fact]
	public void CachedScriptReachesItsFileAtUnCache()
	{
		string script = NewScript();
		// While the script is cached, writes stay in memory and reads see them, but the file keeps
		// the empty content CreateADScript gave it until UnCacheADScript writes it out.
		Is(ADFACTRY_NO_ERROR, ad.CacheADScript(script));
		Is(ADFACTRY_NO_ERROR, ad.SetADString(script, Zip, "z.zip"));

		Assert.Equal("z.zip", Text(script, Zip));
		Assert.Equal("", File.ReadAllText(script));
		Is(ADFACTRY_NO_ERROR, ad.UnCacheADScript(script));
		Assert.Equal("100=z.zip\n", File.ReadAllText(script));
	}

	[Fact]
	public void MissingScriptsAndKeysAreReported()
	{
		string script = NewScript(), missing = PathOf("missing.adx"), text = "";

		// Creating an existing script gives ADFACTRY_ALREADY, and a path in a directory that does
		// not exist gives ADFACTRY_WRITE_ERROR.
		Is(ADFACTRY_ALREADY, ad.CreateADScript(script));
		Is(ADFACTRY_WRITE_ERROR, ad.CreateADScript(PathOf("no/dir.adx")));
		Is(ADFACTRY_FILE_NOT_FOUND, ad.DeleteADScript(missing));
		Is(ADFACTRY_FILE_NOT_FOUND, ad.SetADInt(missing, Pkg, 1));
		Is(ADFACTRY_FILE_NOT_FOUND, ad.GetADString(missing, Pkg, 10, ref text));
		Is(ADFACTRY_FILE_NOT_FOUND, ad.GetADStatus(missing, Pkg));
		Is(ADFACTRY_FILE_NOT_FOUND, ad.RemoveADKeyList(missing, "1"));
		Is(ADFACTRY_FILE_NOT_FOUND, ad.CopyElements(script, missing, "1"));
		// GetADInt returns -1 for a missing file and for a missing key, so callers cannot tell
		// these apart from the value alone.
		Assert.Equal(-1, ad.GetADInt(missing, Pkg));
		Assert.Equal(-1, ad.GetADInt(script, Pkg));
		Is(ADFACTRY_KEY_NOT_PRESENT, ad.GetADString(script, Pkg, 10, ref text));
		Is(ADFACTRY_KEY_NOT_PRESENT, ad.RemoveADKey(script, Pkg));
		Is(ADFACTRY_WRITE_ERROR, ad.MakeADDFile(script, PathOf("no/dir.add")));
	}

	[Fact]
	public void InvalidScriptsAndDefListsAreRefused()
	{
		string script = NewScript(), bad = PathOf("bad.adx");
		// The second line has no '=', which makes the whole script invalid even though its first
		// line is well formed.
		File.WriteAllText(bad, "100=a.zip\nnot an element\n");

		Is(ADFACTRY_ADX_INVALID, ad.GetADStatus(bad, Zip));
		Is(ADFACTRY_ADX_INVALID, ad.SetADInt(bad, Pkg, 1));
		Assert.Equal(-1, ad.GetADInt(bad, Zip));
		// An empty list, an open-ended range and a semicolon separator are each refused.
		foreach (string def in new[] { "", "100-", "100;200" })
			Is(ADFACTRY_FAILED, ad.RemoveADKeyList(script, def));
		Is(ADFACTRY_FAILED, ad.CopyElements(script, script, "x"));
	}

	[Fact]
	public void CacheStatesAreReported()
	{
		string script = NewScript();
		// Uncaching a script that was never cached, or caching it twice, reports the state instead
		// of doing the work again.
		Is(ADFACTRY_NOT_CACHED, ad.UnCacheADScript(script));
		Is(ADFACTRY_FILE_NOT_FOUND, ad.CacheADScript(PathOf("missing.adx")));
		Is(ADFACTRY_NO_ERROR, ad.CacheADScript(script));
		Is(ADFACTRY_ALREADY, ad.CacheADScript(script));
		Is(ADFACTRY_NO_ERROR, ad.UnCacheADScript(script));
	}

	[Fact]
	public void ZipByStringNamesEntriesByTheFilesOwnNames()
	{
		string a = NewFile("one/a.txt", "alpha"), b = NewFile("two/b.txt", "beta"), zip = PathOf("s.zip");

		// Lines split on both "\r\n" and "\n", blank lines are skipped, and entries are named by
		// file name alone, so the one/ and two/ folders are dropped.
		Is(ADFACTRY_NO_ERROR, ad.ZIPByString($"{a}\r\n\n{b}\n", false, zip));

		Assert.Equal(new Dictionary<string, string> { ["a.txt"] = "alpha", ["b.txt"] = "beta" }, Entries(zip));
	}

	[Fact]
	public void ZipByFileKeepsPathsLessTheLeadingSlash()
	{
		string a = NewFile("one/a.txt", "alpha"), b = NewFile("two/b.txt", "beta"), zip = PathOf("f.zip");
		// The non-zip file already at the target is replaced, so the result holds only the two
		// listed entries.
		File.WriteAllText(zip, "an older file");

		Is(ADFACTRY_NO_ERROR, ad.ZIPByFile(NewFile("list.txt", $"{a}\n{b}"), true, zip));

		// Entries keep the full path with the leading '/' removed, so /tmp/x/one/a.txt becomes
		// tmp/x/one/a.txt.
		Assert.Equal(new Dictionary<string, string> { [a.TrimStart('/')] = "alpha", [b.TrimStart('/')] = "beta" }, Entries(zip));
	}

	[Fact]
	public void PackageIsBuiltAroundItsZip()
	{
		string exe = PathOf("p.exe"), script = PackageScript(exe);

		Assert.Equal((ADFACTRY_NO_ERROR, exe), Build(script));

		// The built package reads as a zip archive that still holds in.txt with its text.
		Assert.Equal("in", Entries(exe)["in.txt"]);
	}

	[Fact]
	public void CustomPackageStartsWithItsFrontEnd()
	{
		string exe = PathOf("p.exe"), script = PackageScript(exe);
		ad.SetADInt(script, Pkg, (int)ADNet.ADPKGTYPE.ADPKGTYPE_SELFEXCUST32);
		ad.SetADString(script, FrontEnd, NewFile("fe.bin", "FRONT"));

		Is(ADFACTRY_NO_ERROR, ad.CreateADPackage(script, false));

		// A custom package is exactly the front-end file's bytes followed by the zip's bytes.
		Assert.Equal("FRONT"u8.ToArray().Concat(File.ReadAllBytes(PathOf("p.zip"))), File.ReadAllBytes(exe));
	}

	[Fact]
	public void VerifyOnlyWritesNothing()
	{
		string exe = PathOf("p.exe"), script = PackageScript(exe);

		// Verifying returns the same code and path as a real build but writes no file.
		Assert.Equal((ADFACTRY_NO_ERROR, exe), Build(script, true));

		Assert.False(File.Exists(exe));
	}

	[Fact]
	public void ZipFaultsAreReported()
	{
		string a = NewFile("a.txt", "a"), zip = PathOf("z.zip"), missing = PathOf("missing.txt");

		// A list of blank lines yields ADFACTRY_NO_ITEMS, and a missing input file fails the whole
		// zip without leaving a partial archive behind.
		Is(ADFACTRY_NO_ITEMS, ad.ZIPByString("\r\n\n", false, zip));
		Is(ADFACTRY_FILE_NOT_FOUND, ad.ZIPByString($"{a}\n{missing}", false, zip));
		Assert.False(File.Exists(zip));
		Is(ADFACTRY_FILE_NOT_FOUND, ad.ZIPByFile(missing, false, zip));
		// A target in a directory that does not exist gives ADFACTRY_TEMPZIP_ERROR.
		Is(ADFACTRY_TEMPZIP_ERROR, ad.ZIPByString(a, false, PathOf("no/dir.zip")));
	}

	[Fact]
	public void PackageFaultsAreReportedInOrder()
	{
		string missing = PathOf("missing"), script = PathOf("a.adx"), zip = PathOf("p.zip");
		// Checks run in a fixed order, so each step fixes the previous fault to expose the next:
		// script, package type, zip key, zip file, exe key, front-end key and file, icon, signing,
		// then writing.
		Assert.Equal((ADFACTRY_FILE_NOT_FOUND, script), Build(script));
		// The "100" line lacks '=', so the script is invalid.
		File.WriteAllText(script, "0=x\n100\n");
		Assert.Equal((ADFACTRY_ADX_INVALID, script), Build(script));
		File.Delete(script);

		script = PackageScript(PathOf("p.exe"));
		// This removes the zip and exe keys so that their checks fail later in the sequence.
		ad.RemoveADKeyList(script, "100-101");
		foreach (int type in new[] { -1, 4 })
		{
			ad.SetADInt(script, Pkg, type);
			// -1 and 4 are both unknown package types; the text "0" names the type key.
			Assert.Equal((ADFACTRY_UNKNOWNTYPE_ERROR, "0"), Build(script));
		}
		ad.SetADInt(script, Pkg, (int)ADNet.ADPKGTYPE.ADPKGTYPE_SELFEXCUST16);
		Assert.Equal((ADFACTRY_NO_ITEMS, "100"), Build(script));
		ad.SetADString(script, Zip, missing);
		Assert.Equal((ADFACTRY_FILE_NOT_FOUND, missing), Build(script));
		ad.SetADString(script, Zip, zip);
		Assert.Equal((ADFACTRY_INVALIDPATH, "101"), Build(script));
		ad.SetADString(script, Exe, PathOf("no/dir.exe"));
		// A custom-front-end type requires key 102, and the front end is checked only after the
		// exe key.
		Assert.Equal((ADFACTRY_MISSING_FE, "102"), Build(script));
		ad.SetADString(script, FrontEnd, missing);
		Assert.Equal((ADFACTRY_MISSING_FE, missing), Build(script));
		ad.SetADString(script, FrontEnd, zip);
		ad.SetADString(script, Icon, missing);
		Assert.Equal((ADFACTRY_ICONFILE_ERROR, missing), Build(script));
		ad.SetADString(script, Icon, zip);
		ad.SetADInt(script, Sign, 1);
		// With signing on, the build fails and names key 700.
		Assert.Equal((ADFACTRY_SIGNING_ERROR, "700"), Build(script));
		ad.SetADInt(script, Sign, 0);
		// With every check passed, the build fails only when writing to the missing directory, and
		// it returns that path.
		Assert.Equal((ADFACTRY_WRITE_ERROR, PathOf("no/dir.exe")), Build(script));
	}

	[Fact]
	public void VersionInfoIsTheFileVersion()
	{
		string dll = typeof(object).Assembly.Location, version = "";
		var info = FileVersionInfo.GetVersionInfo(dll);

		Is(ADFACTRY_NO_ERROR, ad.GetADVersionInfo(dll, ref version));

		// The version text is the four file version parts joined by dots.
		Assert.Equal($"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}.{info.FilePrivatePart}", version);
	}

	[Fact]
	public void VersionInfoFaultsAreReported()
	{
		string version = "", mz = PathOf("mz.exe");
		// The file starts with "MZ" followed by zero bytes, so it passes the MZ check but fails
		// the PE check, while a plain text file fails at MZ.
		File.WriteAllBytes(mz, "MZ"u8.ToArray().Concat(new byte[256]).ToArray());

		Is(ADFACTRY_NOT_MZ_FILE, ad.GetADVersionInfo(NewFile("a.txt", "text"), ref version));
		Is(ADFACTRY_NOT_PE_FILE, ad.GetADVersionInfo(mz, ref version));
		Is(ADFACTRY_FILE_NOT_FOUND, ad.GetADVersionInfo(PathOf("missing.exe"), ref version));
	}
}
