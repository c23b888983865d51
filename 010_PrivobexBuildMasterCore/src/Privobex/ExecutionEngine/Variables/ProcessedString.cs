/*
 * Parses plan text once into a tree of nodes, then evaluates that tree against an
 * IVariableEvaluationContext as often as needed. ParseValue decides whether the whole text is one
 * typed reference, which keeps its vector or map type, or text to interpolate. ScanReference,
 * FindClose and SplitItems do the character-level reading, and nested items are parsed again
 * through ParseItem. Evaluation walks the nodes depth-first from left to right, and an
 * interpolated result is always a scalar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Variables;

/// <summary>
/// A value of a plan before evaluation: text with $variable, ${variable} and $Function(args)
/// references, or a whole @vector / %map expression such as @list, @(a, b), %(key: value) or
/// @Function(args). A backtick escapes the next character (`n and `t give a newline and a tab).
/// </summary>
public sealed class ProcessedString
{
    private readonly Node root;

    private ProcessedString(Node root) => this.root = root;

    /// <exception cref="FormatException">The text has an unclosed parenthesis or brace.</exception>
    public static ProcessedString Parse(string text) => new(ParseValue(text ?? string.Empty));

    /// <summary>
    /// Treats every scalar inside the value as text to be processed, keeping the vector and map
    /// shape.
    /// </summary>
    public static ProcessedString FromRuntimeValue(RuntimeValue value) => new(FromValue(value));

    public async ValueTask<RuntimeValue> EvaluateValueAsync(IVariableEvaluationContext context) => await this.root.EvaluateAsync(context);

    /// <summary>
    /// Function names are not listed, only the variables found in their arguments. A bare $name is
    /// listed even if it later resolves as a function.
    /// </summary>
    internal IEnumerable<RuntimeVariableName> VariableReferences => this.root.References();

    /// <summary>
    /// Scalars are parsed as text, so a scalar holding "$x" becomes a reference to $x.
    /// </summary>
    private static Node FromValue(RuntimeValue value) => value.ValueType switch
    {
        RuntimeValueType.Vector => new VectorNode(value.AsEnumerable().Select(FromValue).ToArray()),
        RuntimeValueType.Map => new MapNode(value.AsDictionary().Select(p => (p.Key, FromValue(p.Value))).ToArray()),
        _ => ParseValue(value.AsString())
    };

    private static Node ParseValue(string text)
    {
        // a whole @... or %... expression (or a lone $variable / $Function(...)) keeps its type
        if (text.Length > 1 && text[0] is '@' or '%' or '$')
        {
            // For example, "@(a, $b)" is read whole into a vector node. Reading "$x and more"
            // stops after $x, so end differs from the length and the text is interpolated instead.
            int end = ScanReference(text, 0, out var node);
            if (end == text.Length && node != null)
                return node;
        }

        return ParseText(text);
    }

    private static Node ParseText(string text)
    {
        var parts = new List<Node>();
        var literal = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            // A backtick makes the next character literal, except n and t, which become a newline
            // and a tab. A lone backtick at the very end stays as ordinary text.
            if (c == '`' && i + 1 < text.Length)
            {
                literal.Append(text[i + 1] switch { 'n' => '\n', 't' => '\t', var e => e });
                i += 2;
            }
            else if (c == '$' && i + 1 < text.Length && (RuntimeVariableName.IsNameChar(text[i + 1]) || text[i + 1] == '{'))
            {
                i = ScanReference(text, i, out var node);
                if (literal.Length > 0)
                    parts.Add(new LiteralNode(literal.ToString()));
                literal.Clear();
                parts.Add(node);
            }
            else
            {
                // Any other character is copied as literal text. This includes a $ that is not
                // followed by a name character or {, as in "a $ b".
                literal.Append(c);
                i++;
            }
        }

        // Empty text still yields one empty literal, so every parse returns a node.
        if (literal.Length > 0 || parts.Count == 0)
            parts.Add(new LiteralNode(literal.ToString()));

        // Plain text with no references comes back as a single literal rather than as a one-part
        // interpolation.
        return parts.Count == 1 && parts[0] is LiteralNode ? parts[0] : new InterpolatedNode([.. parts]);
    }

    /// <summary>
    /// Reads one reference that starts with a sigil at <paramref name="start"/>; returns the index
    /// after it, with a null node when the sigil starts no reference.
    /// </summary>
    private static int ScanReference(string text, int start, out Node node)
    {
        var type = RuntimeVariableName.GetType(text[start]).Value;
        int i = start + 1;
        node = null;

        // ${name} is read up to the first }, and the name inside is trimmed, so ${ build } names
        // $build.
        if (type == RuntimeValueType.Scalar && i < text.Length && text[i] == '{')
        {
            int close = text.IndexOf('}', i);
            if (close < 0)
                throw new FormatException("Missing } after ${.");
            node = new VariableNode(new RuntimeVariableName(text[(i + 1)..close].Trim(), type));
            return close + 1;
        }

        // Only @ and % take an inline list: "@(a, b)" gives a vector and "%(k: v)" gives a map.
        // "$(" falls through, finds no name and returns a null node.
        if (type != RuntimeValueType.Scalar && i < text.Length && text[i] == '(')
        {
            int close = FindClose(text, i);
            var items = SplitItems(text[(i + 1)..close]);
            node = type == RuntimeValueType.Vector
                ? new VectorNode(items.Select(ParseItem).ToArray())
                : new MapNode(items.Select(ParseMapItem).ToArray());
            return close + 1;
        }

        int nameStart = i;
        while (i < text.Length && RuntimeVariableName.IsNameChar(text[i]))
            i++;
        // No name characters follow the sigil, so the sigil starts no reference and ParseValue
        // falls back to treating it as text.
        if (i == nameStart)
            return i;

        var name = new RuntimeVariableName(text[nameStart..i], type);
        // A name followed directly by ( is a function call, such as $Join(a, b). Its type comes
        // from the sigil, just as a variable's does.
        if (i < text.Length && text[i] == '(')
        {
            int close = FindClose(text, i);
            node = new FunctionNode(name, SplitItems(text[(i + 1)..close]).Select(ParseItem).ToArray());
            return close + 1;
        }

        node = new VariableNode(name);
        return i;
    }

    private static Node ParseItem(string item)
    {
        item = item.Trim();
        // One pair of surrounding double quotes is stripped, after SplitItems has already kept a
        // quoted comma inside its item. The inside is then parsed like any other value.
        if (item.Length >= 2 && item[0] == '"' && item[^1] == '"')
            return ParseValue(item[1..^1]);
        return ParseValue(item);
    }
    private static (string, Node) ParseMapItem(string item)
    {
        int colon = item.IndexOf(':');
        // colon <= 0 rejects both a missing colon and an empty key. Only the first colon splits
        // the entry, so the value may hold more colons.
        if (colon <= 0)
            throw new FormatException($"Map entry \"{item.Trim()}\" must be written as key: value.");
        return (item[..colon].Trim(), ParseItem(item[(colon + 1)..]));
    }

    /// <summary>
    /// Index of the parenthesis closing the one at <paramref name="open"/>, minding quotes and
    /// backtick escapes.
    /// </summary>
    internal static int FindClose(string text, int open)
    {
        int depth = 0;
        bool quoted = false;
        // The scan starts on the opening parenthesis itself, which raises depth to 1. Parentheses
        // inside double quotes, and any character after a backtick, are ignored.
        // ScriptWriter.IsWholeReference uses this too.
        for (int i = open; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '`')
                i++;
            else if (c == '"')
                quoted = !quoted;
            else if (!quoted && c == '(')
                depth++;
            else if (!quoted && c == ')' && --depth == 0)
                return i;
        }

        throw new FormatException("Missing ) in \"" + text[open..] + "\".");
    }
    private static List<string> SplitItems(string text)
    {
        var items = new List<string>();
        if (string.IsNullOrWhiteSpace(text))
            return items;

        // Commas split items only at depth zero and outside quotes. So a, $F(b, c), "d,e" gives
        // three items. Blank text gives no items, but "a," gives a second, empty item.
        int depth = 0, start = 0;
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '`')
                i++;
            else if (c == '"')
                quoted = !quoted;
            else if (!quoted && c == '(')
                depth++;
            else if (!quoted && c == ')')
                depth--;
            else if (!quoted && depth == 0 && c == ',')
            {
                items.Add(text[start..i]);
                start = i + 1;
            }
        }

        items.Add(text[start..]);
        return items;
    }

    private abstract class Node
    {
        public abstract ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context);
        public virtual IEnumerable<RuntimeVariableName> References() => [];
    }
    private sealed class LiteralNode(string text) : Node
    {
        public override ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context) => new(new RuntimeValue(text));
    }
    private sealed class VariableNode(RuntimeVariableName name) : Node
    {
        public override async ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context)
        {
            // a name with no variable behind it is tried as a function without arguments
            var value = context?.TryGetVariableValue(name);
            // With a null context both lookups are skipped, and the reference fails with
            // VariableEvaluationException.
            if (value == null && context != null)
                value = await context.TryEvaluateFunctionAsync(name, []);

            return value ?? throw new VariableEvaluationException($"Could not resolve variable {name}.");
        }
        public override IEnumerable<RuntimeVariableName> References() => [name];
    }
    private sealed class FunctionNode(RuntimeVariableName name, Node[] args) : Node
    {
        public override async ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context)
        {
            var values = new RuntimeValue[args.Length];
            // Arguments are evaluated in order before the call, so an argument that cannot be
            // resolved fails before the function is looked up.
            for (int i = 0; i < args.Length; i++)
                values[i] = await args[i].EvaluateAsync(context);

            RuntimeValue result = null;
            if (context != null)
                result = await context.TryEvaluateFunctionAsync(name, values);

            return result ?? throw new VariableEvaluationException($"Could not resolve function {name}.");
        }
        public override IEnumerable<RuntimeVariableName> References() => args.SelectMany(a => a.References());
    }
    private sealed class VectorNode(Node[] items) : Node
    {
        public override async ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context)
        {
            var values = new List<RuntimeValue>(items.Length);
            foreach (var item in items)
                values.Add(await item.EvaluateAsync(context));
            return new RuntimeValue(values);
        }
        public override IEnumerable<RuntimeVariableName> References() => items.SelectMany(a => a.References());
    }
    private sealed class MapNode((string key, Node value)[] items) : Node
    {
        public override async ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context)
        {
            var values = new Dictionary<string, RuntimeValue>(StringComparer.OrdinalIgnoreCase);
            // When keys differ only in case, the last value written is the one kept.
            foreach (var (key, value) in items)
                values[key] = await value.EvaluateAsync(context);
            return new RuntimeValue(values);
        }
        public override IEnumerable<RuntimeVariableName> References() => items.SelectMany(a => a.value.References());
    }
    private sealed class InterpolatedNode(Node[] parts) : Node
    {
        public override async ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context)
        {
            var sb = new StringBuilder();
            // Each part becomes text through AsString, so a part that evaluates to a vector of a
            // and b contributes @(a, b).
            foreach (var part in parts)
                sb.Append((await part.EvaluateAsync(context)).AsString());
            return new RuntimeValue(sb.ToString());
        }
        public override IEnumerable<RuntimeVariableName> References() => parts.SelectMany(a => a.References());
    }
}
