// Builds a package of the given files through ADNet:
//   dotnet run --project example -- PACKAGE FILE...
using CADNet;

if (args.Length < 2)
{
	Console.Error.WriteLine("usage: dotnet run --project example -- PACKAGE FILE...");
	return 1;
}

string package = Path.GetFullPath(args[0]);
// The script and zip sit beside the package under its name with the extension swapped, so
// /out/setup.exe gives /out/setup.adx and /out/setup.zip.
string script = Path.ChangeExtension(package, ".adx");
string zip = Path.ChangeExtension(package, ".zip");
// ZIPByString takes its file list as one string of newline-separated paths.
string files = string.Join("\n", args.Skip(1).Select(Path.GetFullPath));
string text = "";
var ad = new ADNet();

// Prints the status code's enum name rather than the raw number.
void Show(string call, int code) => Console.WriteLine($"{call}: {(ADNet.ADRESPONSE)code}");

// Its result goes unchecked because the script may not exist, while CreateADScript refuses a
// script that already exists.
ad.DeleteADScript(script); // a script left by an earlier run
Show("CreateADScript", ad.CreateADScript(script));
Show("ZIPByString", ad.ZIPByString(files, false, zip));
Show("SetADInt ADK_PKGTYPE", ad.SetADInt(script, (int)ADNet.ADKEYDEF.ADK_PKGTYPE, (int)ADNet.ADPKGTYPE.ADPKGTYPE_SELFEX32));
Show("SetADString ADK_ZIPFILENAME", ad.SetADString(script, (int)ADNet.ADKEYDEF.ADK_ZIPFILENAME, zip));
Show("SetADString ADK_EXEFILENAME", ad.SetADString(script, (int)ADNet.ADKEYDEF.ADK_EXEFILENAME, package));
Show("CreateADPackage (verify only)", ad.CreateADPackage(script, true));
// On success text receives the package path; on failure it receives the offending key or path.
Show("CreateADPackageEx", ad.CreateADPackageEx(script, false, 0, 0, 1024, ref text));
Console.WriteLine($"  returned: {text}");
// The same text variable is overwritten here with the script's key=value lines.
Show("MakeADDString", ad.MakeADDString(script, 4096, ref text));
Console.Write(text);
return 0;
