// EffectCompiler: stands in for the XNA/MonoGame effect compiler (mgfxc), which needs Windows' D3D
// compiler and cannot run on Linux. It turns plain effect sources (*.glfx: a parameter table,
// techniques, then hand-written GLSL shaders) into <name>.xnb files holding an MGFX v10 OpenGL effect,
// which MonoGame's Content.Load<Effect>(name) reads unchanged.
//
// Usage: EffectCompiler <sourceDir> <outputDir> [--glsl <dir>]
//   Compiles every *.glfx under sourceDir (bin/ and obj/ skipped) to outputDir/<same relative path>.xnb.
//   --glsl also writes the generated shader texts (<effect>.<shader>.vert/.frag) for glslangValidator.
//
// .glfx format (a line starting with @ opens a shader; everything before the first one is the header):
//   // comment (also at the end of a header line)
//   param <Type> <Name>          Type: Bool Int32 Single Vector2 Vector3 Vector4 Matrix Texture2D
//   param <Type>[N] <Name>       array (not for Texture2D); set it from C# with a whole-array SetValue
//   technique <Name>
//   pass <Name> <VertexShader> <FragmentShader>
//   @vertex <Name>   followed by GLSL 1.10 (attribute/varying, no #version)
//   @fragment <Name> followed by GLSL 1.10 (varying, texture2D, gl_FragColor)
//   @code <Name>     GLSL shared by shaders: a line `#include <Name>` in a shader pastes it there
// In the GLSL, parameters are used by name: the compiler packs the ones each shader mentions into
// that stage's `uniform vec4 vs_uniforms_vec4[]` / `ps_uniforms_vec4[]` (one vec4 per scalar, vector
// or array element, four per matrix) and #defines the name to its slot, e.g. xWorld -> mat4(...),
// xCamPos -> vs_uniforms_vec4[4].xyz, xHealth -> ps_uniforms_vec4[2].x. Array parameters are
// read as Name(i). Matrices use XNA's row-vector order: `vec4(p, 1.0) * xWorld` is HLSL mul(p, xWorld).
// Texture2D parameters become `uniform sampler2D <Name>;` in fragment shaders (read with texture2D).
// Vertex attributes are named after their vertex element: <Usage><Index>, e.g.
// `attribute vec4 Position0; attribute vec2 TextureCoordinate0; attribute vec4 BlendWeight3;`.
// Vertex shaders get posFixup added (MonoGame's GL half-pixel / render-target flip / depth range fix).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

class Param
{
    public string Type, Name;
    public int Count;                          // array length, 0 = not an array
    public bool IsTexture => Type == "Texture2D";
    public int Slots => (Type == "Matrix" ? 4 : 1) * Math.Max(Count, 1);
}

class Shader
{
    public string Name, Text;
    public bool IsVertex, IsCode;              // IsCode: an @code block, pasted by #include
}

static class Program
{
    // MonoGame's VertexElementUsage values, by name.
    static readonly string[] Usages = { "Position", "Color", "TextureCoordinate", "Normal", "Binormal", "Tangent",
        "BlendIndices", "BlendWeight", "Depth", "Fog", "PointSize", "Sample", "TessellateFactor" };

    // EffectParameterClass, EffectParameterType, rows, columns per source type.
    static readonly Dictionary<string, (byte cls, byte type, byte rows, byte cols)> Types = new()
    {
        ["Bool"] = (0, 1, 1, 1), ["Int32"] = (0, 2, 1, 1), ["Single"] = (0, 3, 1, 1),
        ["Vector2"] = (1, 3, 1, 2), ["Vector3"] = (1, 3, 1, 3), ["Vector4"] = (1, 3, 1, 4),
        ["Matrix"] = (2, 3, 4, 4), ["Texture2D"] = (3, 7, 0, 0),
    };

    static int Main(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("usage: EffectCompiler <sourceDir> <outputDir> [--glsl <dir>]"); return 2; }
        string src = Path.GetFullPath(args[0]), outDir = args[1];
        string glslDir = args.Length >= 4 && args[2] == "--glsl" ? args[3] : null;
        int errors = 0;
        foreach (var file in Directory.EnumerateFiles(src, "*.glfx", SearchOption.AllDirectories).OrderBy(f => f))
        {
            string rel = Path.GetRelativePath(src, file);
            if (rel.Split('/', '\\').Any(d => d == "bin" || d == "obj")) continue;
            try
            {
                var (xnb, glsl) = Compile(File.ReadAllLines(file));
                string target = Path.Combine(outDir, Path.ChangeExtension(rel, ".xnb"));
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
                File.WriteAllBytes(target, xnb);
                Console.WriteLine($"EffectCompiler: {rel} -> {target}");
                if (glslDir != null)
                {
                    Directory.CreateDirectory(glslDir);
                    foreach (var (name, text) in glsl)
                        File.WriteAllText(Path.Combine(glslDir, Path.GetFileNameWithoutExtension(rel) + "." + name), text);
                }
            }
            catch (FormatException e)
            {
                Console.Error.WriteLine($"{file}: error: {e.Message}");    // MSBuild-style, shows up in build output
                errors++;
            }
        }
        return errors == 0 ? 0 : 1;
    }

    static (byte[] xnb, List<(string, string)> glsl) Compile(string[] lines)
    {
        var prms = new List<Param>();
        var techniques = new List<(string name, List<(string pass, string vs, string ps)> passes)>();
        var shaders = new List<Shader>();
        Shader current = null;
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i], t = line.Trim();
            var words = Regex.Replace(t, "//.*", "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (t.StartsWith("@"))
            {
                if (words.Length != 2 || !new[] { "@vertex", "@fragment", "@code" }.Contains(words[0]))
                    throw new FormatException($"line {i + 1}: expected '@vertex NAME', '@fragment NAME' or '@code NAME'");
                shaders.Add(current = new Shader { Name = words[1], IsVertex = words[0] == "@vertex", IsCode = words[0] == "@code", Text = "" });
            }
            else if (current != null) current.Text += line + "\n";
            else if ((t = Regex.Replace(t, "//.*", "").Trim()).Length == 0) { }   // blank or comment
            else if (words[0] == "param" && words.Length == 3)
            {
                var tm = Regex.Match(words[1], @"^(\w+)(?:\[(\d+)\])?$");
                if (!tm.Success || !Types.ContainsKey(tm.Groups[1].Value) || (tm.Groups[2].Success && tm.Groups[1].Value == "Texture2D"))
                    throw new FormatException($"line {i + 1}: bad parameter type '{words[1]}'");
                prms.Add(new Param { Type = tm.Groups[1].Value, Name = words[2], Count = tm.Groups[2].Success ? int.Parse(tm.Groups[2].Value) : 0 });
            }
            else if (words[0] == "technique" && words.Length == 2) techniques.Add((words[1], new()));
            else if (words[0] == "pass" && words.Length == 4 && techniques.Count > 0) techniques[^1].passes.Add((words[1], words[2], words[3]));
            else throw new FormatException($"line {i + 1}: cannot read '{t}'");
        }

        // MGFX body: constant buffers, shaders, parameters, techniques.
        var cbuffers = new List<(string name, int size, List<(int param, int offset)> entries)>();
        var shaderBlobs = new List<byte[]>();
        var glsl = new List<(string, string)>();
        var code = shaders.Where(s => s.IsCode).ToDictionary(s => s.Name, s => s.Text);
        shaders.RemoveAll(s => s.IsCode);
        foreach (var sh in shaders)
        {
            sh.Text = Regex.Replace(sh.Text, @"^[ \t]*#include[ \t]+(\w+)[ \t]*$", inc => code.TryGetValue(inc.Groups[1].Value, out var c)
                ? c : throw new FormatException($"shader {sh.Name}: no '@code {inc.Groups[1].Value}' to include"), RegexOptions.Multiline);
            shaderBlobs.Add(BuildShader(sh, prms, cbuffers, glsl));
        }

        var body = new MemoryStream();
        var w = new BinaryWriter(body);
        w.Write(cbuffers.Count);
        foreach (var cb in cbuffers)
        {
            w.Write(cb.name); w.Write((short)cb.size); w.Write(cb.entries.Count);
            foreach (var (p, off) in cb.entries) { w.Write(p); w.Write((ushort)off); }
        }
        w.Write(shaders.Count);
        foreach (var blob in shaderBlobs) w.Write(blob);
        w.Write(prms.Count);
        foreach (var p in prms) WriteParam(w, p, false);
        w.Write(techniques.Count);
        foreach (var (name, passes) in techniques)
        {
            w.Write(name); w.Write(0); w.Write(passes.Count);
            foreach (var (pass, vs, ps) in passes)
            {
                w.Write(pass); w.Write(0);
                w.Write(ShaderIndex(shaders, vs, true)); w.Write(ShaderIndex(shaders, ps, false));
                w.Write(false); w.Write(false); w.Write(false);   // no blend / depth / rasterizer state
            }
        }
        byte[] bodyBytes = body.ToArray();

        var mgfx = new MemoryStream();
        var m = new BinaryWriter(mgfx);
        m.Write(Encoding.ASCII.GetBytes("MGFX")); m.Write((byte)10); m.Write((byte)0);  // version 10, OpenGL
        m.Write(Fnv1a(bodyBytes));                 // effect key: MonoGame caches effects by it
        m.Write(bodyBytes);
        m.Write(Encoding.ASCII.GetBytes("MGFX"));
        byte[] mgfxBytes = mgfx.ToArray();

        var xnb = new MemoryStream();
        var x = new BinaryWriter(xnb);
        x.Write(Encoding.ASCII.GetBytes("XNBd")); x.Write((byte)5); x.Write((byte)0); x.Write(0);
        x.Write7BitEncodedInt(1);
        x.Write("Microsoft.Xna.Framework.Content.EffectReader, MonoGame.Framework"); x.Write(0);
        x.Write7BitEncodedInt(0);                  // shared resources
        x.Write7BitEncodedInt(1);                  // primary object: reader #1
        x.Write(mgfxBytes.Length); x.Write(mgfxBytes);
        x.Seek(6, SeekOrigin.Begin); x.Write((int)xnb.Length);
        return (xnb.ToArray(), glsl);
    }

    // Generates one shader's GLSL (declarations + the source text) and its MGFX shader record.
    static byte[] BuildShader(Shader sh, List<Param> prms, List<(string, int, List<(int, int)>)> cbuffers, List<(string, string)> glsl)
    {
        string cbName = sh.IsVertex ? "vs_uniforms_vec4" : "ps_uniforms_vec4";
        var head = new StringBuilder();
        var defines = new StringBuilder();
        var entries = new List<(int, int)>();
        var samplers = new List<(string name, int param)>();
        int slot = 0;
        for (int i = 0; i < prms.Count; i++)
        {
            var p = prms[i];
            if (!Regex.IsMatch(sh.Text, $@"\b{Regex.Escape(p.Name)}\b")) continue;
            if (p.IsTexture)
            {
                if (sh.IsVertex) throw new FormatException($"shader {sh.Name}: textures can only be read in fragment shaders");
                samplers.Add((p.Name, i));
                continue;
            }
            entries.Add((i, slot * 16));
            string U(string k) => $"{cbName}[{k}]";
            string Read(string k) => p.Type switch
            {
                "Matrix" => $"mat4({U(k)}, {U(k + "+1")}, {U(k + "+2")}, {U(k + "+3")})",
                "Vector4" => U(k), "Vector3" => U(k) + ".xyz", "Vector2" => U(k) + ".xy", "Single" => U(k) + ".x",
                "Int32" => $"int({U(k)}.x)", _ => $"({U(k)}.x != 0.0)",
            };
            defines.Append(p.Count > 0
                ? $"#define {p.Name}(i) {Read($"{slot}+{(p.Type == "Matrix" ? "4*" : "")}(i)")}\n"
                : $"#define {p.Name} {Read(slot.ToString())}\n");
            slot += p.Slots;
        }
        if (slot > 0) head.Append($"uniform vec4 {cbName}[{slot}];\n");
        head.Append(defines);
        foreach (var (name, _) in samplers) head.Append($"uniform sampler2D {name};\n");

        var attributes = new List<(string name, byte usage, byte index)>();
        foreach (Match a in Regex.Matches(sh.Text, @"^\s*attribute\s+\w+\s+(\w+)\s*;", RegexOptions.Multiline))
        {
            var n = Regex.Match(a.Groups[1].Value, @"^([A-Za-z]+)(\d+)$");
            int usage = n.Success ? Array.IndexOf(Usages, n.Groups[1].Value) : -1;
            if (usage < 0) throw new FormatException($"shader {sh.Name}: attribute '{a.Groups[1].Value}' must be named <Usage><Index>, e.g. Position0");
            attributes.Add((a.Groups[1].Value, (byte)usage, byte.Parse(n.Groups[2].Value)));
        }

        string text = sh.Text;
        if (sh.IsVertex)
        {
            // Run the author's main, then MonoGame's position fix-up (flips y for render targets,
            // adds the half-pixel offset, maps D3D depth 0..1 to GL -1..1).
            head.Append("uniform vec4 posFixup;\n");
            text = Regex.Replace(text, @"\bvoid\s+main\s*\(", "void effect_main(");
            text += "void main()\n{\n    effect_main();\n" +
                    "    gl_Position.y = gl_Position.y * posFixup.y;\n" +
                    "    gl_Position.xy += posFixup.zw * gl_Position.ww;\n" +
                    "    gl_Position.z = gl_Position.z * 2.0 - gl_Position.w;\n}\n";
        }
        string code = $"// {sh.Name}: generated by EffectCompiler\n{head}{text}";
        glsl.Add((sh.Name + (sh.IsVertex ? ".vert" : ".frag"), code));

        if (slot > 0) cbuffers.Add((cbName, slot * 16, entries));
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        byte[] bytes = Encoding.ASCII.GetBytes(code);
        w.Write(sh.IsVertex); w.Write(bytes.Length); w.Write(bytes);
        w.Write((byte)samplers.Count);
        for (int s = 0; s < samplers.Count; s++)
        {
            w.Write((byte)0); w.Write((byte)s); w.Write((byte)s);  // 2D, texture unit s, sampler slot s
            w.Write(false);                                        // no sampler state: device's SamplerStates apply
            w.Write(samplers[s].name); w.Write((byte)samplers[s].param);
        }
        w.Write((byte)(slot > 0 ? 1 : 0));
        if (slot > 0) w.Write((byte)(cbuffers.Count - 1));
        w.Write((byte)attributes.Count);
        foreach (var (name, usage, index) in attributes) { w.Write(name); w.Write(usage); w.Write(index); w.Write((short)0); }
        return ms.ToArray();
    }

    static void WriteParam(BinaryWriter w, Param p, bool element)
    {
        var (cls, type, rows, cols) = Types[p.Type];
        w.Write(cls); w.Write(type);
        w.Write(element ? "" : p.Name); w.Write("");   // name, semantic
        w.Write(0);                                    // annotations
        w.Write(rows); w.Write(cols);
        int n = element ? 0 : p.Count;
        w.Write(n);
        for (int i = 0; i < n; i++) WriteParam(w, p, true);
        w.Write(0);                                    // struct members
        if (n == 0 && !p.IsTexture)
            for (int i = 0; i < rows * cols; i++) w.Write(0f);   // initial value (floats, even for Bool/Int32)
    }

    static int ShaderIndex(List<Shader> shaders, string name, bool vertex)
    {
        int i = shaders.FindIndex(s => s.Name == name && s.IsVertex == vertex);
        if (i < 0) throw new FormatException($"pass uses unknown {(vertex ? "@vertex" : "@fragment")} shader '{name}'");
        return i;
    }

    static int Fnv1a(byte[] data)
    {
        uint h = 2166136261;
        foreach (byte b in data) h = (h ^ b) * 16777619;
        return (int)h;
    }
}
