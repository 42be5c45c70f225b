// Stand-in for the Godot engine's own part: the command line.
//   GodotHost <project.dll> --root <Type> [--autoload <Type>]... [--press <button text>]... [--choose <path>]...
//             [--frames N] [--name <project name>] [-- <user args>]
// --press clicks a visible button; --choose picks a path in the open file dialog; they run in the order given.
using Godot;
using Godot.Host;

static int Usage()
{
    Console.Error.WriteLine("usage: GodotHost <project.dll> --root <Type> [--autoload <Type>]... [--press <text>]... [--choose <path>]... [--frames N] [--name <project>] [-- args]");
    return 2;
}

if (args.Length < 1) return Usage();
string dll = args[0];
string root = null, name = null;
int frames = 600;
var autoloads = new List<string>();
var actions = new List<(string Kind, string Value)>();
int i = 1;
for (; i < args.Length && args[i] != "--"; i++)
{
    string v = i + 1 < args.Length ? args[i + 1] : null;
    switch (args[i])
    {
        case "--root": root = v; i++; break;
        case "--autoload": autoloads.Add(v); i++; break;
        case "--press": case "--choose": actions.Add((args[i], v)); i++; break;
        case "--frames": frames = int.Parse(v!); i++; break;
        case "--name": name = v; i++; break;
        default: return Usage();
    }
}
if (root == null) return Usage();
Host.SetCommandLine(new[] { dll }.Concat(args.Skip(i)).ToArray());
if (Environment.GetEnvironmentVariable("GODOT_RES_DIR") == null)
    Environment.SetEnvironmentVariable("GODOT_RES_DIR", Path.GetDirectoryName(Path.GetFullPath(dll)));

var asm = Host.LoadProject(dll);
var host = new Host(name ?? asm.GetName().Name!);
Type Find(string t) => asm.GetType(t) ?? throw new ArgumentException($"type '{t}' not found in {dll}");
foreach (var a in autoloads) host.Add((Node)Activator.CreateInstance(Find(a))!);
host.Add((Node)Activator.CreateInstance(Find(root))!);

int settle = Math.Min(60, frames);
host.Frames(settle);
int used = settle;
foreach (var (kind, value) in actions)
{
    if (host.Quit) break;
    if (kind == "--press" && !host.Press(value)) Console.Error.WriteLine($"[GodotHost] no visible button '{value}'");
    if (kind == "--choose" && !host.Choose(value)) Console.Error.WriteLine($"[GodotHost] no open file dialog for '{value}'");
    host.Frames(settle);
    used += settle;
}
host.Frames(Math.Max(0, frames - used));
Console.WriteLine("---- screen ----");
Console.Write(host.Screen());
return host.Quit ? host.ExitCode : 0;
