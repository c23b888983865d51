/*
 * Turns plan text into a ScopedStatementBlock tree in one pass over a single string, with pos as a
 * cursor that every reader moves forward. Parse calls ParseContents, which loops over statements.
 * ParseStatement branches on the leading word to the readers for values, variable names, words,
 * predicates, directives and named arguments, and these throw ParseException with a text offset on
 * bad input. ParseContents catches that exception, records the error with its line and column, and
 * calls Recover to skip the statement so that parsing goes on. SkipTrivia runs before almost every
 * token; it collects "##AH:" headers and pending comment lines, which become the description of an
 * anonymous block that follows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.ExecutionEngine.Parser;

/// <summary>
/// Reads plan text by recursive descent. A statement with an error is skipped up to its ";" or
/// its closing "}", and reading goes on, so that one pass reports every error.
/// </summary>
internal sealed class ScriptParser(string text)
{
    /// <summary>
    /// Errors and warnings in the order they are found; Parse sorts them by line, so the order in
    /// which they are added does not matter.
    /// </summary>
    private readonly List<ScriptErrorInfo> errors = [];
    private readonly List<string> headers = [];
    /// <summary>
    /// Comment lines read since the last statement or blank line; a new statement, a new block or a
    /// recovery clears them.
    /// </summary>
    private readonly List<string> comments = [];
    /// <summary>
    /// Offset into text shared by every reader; each reader moves it past what it consumed.
    /// </summary>
    private int pos;

    public ScriptProcessorOutput Parse()
    {
        var script = this.ParseContents(topLevel: true);
        // Only entries at Error level or above drop the tree; warnings, such as unknown
        // directives, still let it through.
        var hasErrors = this.errors.Any(e => e.Level >= ScriptErrorLevel.Error);
        return new ScriptProcessorOutput(hasErrors ? null : script, [.. this.errors.OrderBy(e => e.LineNumber)], this.headers);
    }

    private ScopedStatementBlock ParseContents(bool topLevel)
    {
        var statements = new List<Statement>();
        var templates = new List<NamedTemplate>();
        while (true)
        {
            this.SkipTrivia();
            if (this.AtEnd)
                break;
            if (this.Peek == '}')
            {
                // A "}" ends a nested block and is left for ParseBlock's Expect to consume; at the
                // top level there is no block to close, so it is reported and stepped over.
                if (!topLevel)
                    break;
                this.Error("Unexpected }.");
                this.pos++;
                continue;
            }

            // Marks the statement's first character so that Recover can rescan from it, and so
            // that an exception without a position is placed there.
            int start = this.pos;
            try
            {
                var statement = this.ParseStatement(templates);
                if (statement != null)
                    statements.Add(statement);
                // Comments read inside the statement, for example before its closing "}", must not
                // become the description of the next statement.
                this.comments.Clear();
            }
            catch (Exception ex) when (ex is ParseException or ArgumentException or FormatException)
            {
                // ArgumentException and FormatException come from constructors such as
                // NamedTemplate and QualifiedName; they carry no offset, so the error is placed at
                // the statement's start.
                this.errors.Add(new ScriptErrorInfo(ScriptErrorLevel.Error, ex.Message, this.LocationAt((ex as ParseException)?.Position ?? start)));
                this.Recover(start);
            }
        }

        return new ScopedStatementBlock(statements, templates);
    }

    private Statement ParseStatement(List<NamedTemplate> templates)
    {
        // Pending comments are taken for every statement so that they cannot leak to the next one,
        // but only an anonymous block keeps them as its description.
        var description = this.TakeComments();
        if (this.Peek == '{')
            return new AnonymousBlockStatement(this.ParseBlock()) { Description = description };

        int wordStart = this.pos;
        var word = this.ReadWord();
        switch (word)
        {
            case "set":
                {
                    var name = this.ReadVariableName();
                    this.Expect("=");
                    var value = this.ReadValue(";");
                    this.Expect(";");
                    return new AssignVariableStatement(name, value);
                }
            case "if":
                {
                    var predicate = this.ParsePredicate();
                    var trueBlock = this.ParseBlock();
                    ScopedStatementBlock falseBlock = null;
                    if (this.TryWord("else"))
                    {
                        this.SkipTrivia();
                        if (this.Peek == '{')
                        {
                            falseBlock = this.ParseBlock();
                        }
                        else
                        {
                            // "else if" is read as a whole nested statement and wrapped in a block
                            // of its own; any other statement after else is rejected at its start.
                            int nestedStart = this.pos;
                            var nested = this.ParseStatement(templates);
                            if (nested is not PredicateStatement)
                                throw new ParseException("Expected { or if after else.", nestedStart);
                            falseBlock = new ScopedStatementBlock(nested);
                        }
                    }
                    return new PredicateStatement(predicate, trueBlock, falseBlock);
                }
            case "foreach":
                {
                    this.SkipTrivia();
                    RuntimeVariableName variable = null;
                    string contextType = null;
                    // A leading variable sigil selects item iteration; a bare word instead names a
                    // context type and builds a ContextIterationStatement.
                    if (RuntimeVariableName.GetType(this.Peek) != null)
                        variable = this.ReadVariableName();
                    else
                        contextType = this.ReadWord();
                    if (!this.TryWord("in"))
                        throw new ParseException("Expected \"in\" after foreach " + (variable?.ToString() ?? contextType) + ".", this.pos);
                    var source = this.ReadValue("{");
                    var body = this.ParseBlock();
                    return variable != null
                        ? new IterationBlockStatement(variable, source, body)
                        : new ContextIterationStatement(contextType, source, body);
                }
            case "for":
                {
                    var contextType = this.ReadWord();
                    var value = this.ReadValue("{");
                    return new SetContextStatement(contextType, value, this.ParseBlock());
                }
            case "with":
                {
                    var directive = this.ParseDirective();
                    return new ExecutionDirectiveStatement(this.ParseBlock(), directive);
                }
            case "try":
                {
                    var body = this.ParseBlock();
                    if (!this.TryWord("catch"))
                        throw new ParseException("Expected catch after the try block.", this.pos);
                    return new TryStatement(body, this.ParseBlock());
                }
            case "throw":
                this.Expect(";");
                return new ThrowStatement();
            case "fail":
                this.Expect(";");
                return new FailStatement();
            case "await":
                {
                    this.SkipTrivia();
                    var token = this.Peek == ';' ? null : this.ReadWord();
                    this.Expect(";");
                    return new AwaitStatement(token);
                }
            case "call":
                {
                    // Passing null for outputs means that "Name => $var" is not accepted in a
                    // call, so it fails at Expect(":").
                    var name = this.ToQualifiedName(this.ReadWord(), wordStart);
                    var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    this.SkipTrivia();
                    if (this.Peek == '(')
                        this.ParseNamedArguments(args, null);
                    this.Expect(";");
                    return new CallTemplateStatement(name, args);
                }
            case "module":
                {
                    var name = this.ReadWord();
                    var parameters = new List<RuntimeVariableName>();
                    this.SkipTrivia();
                    if (this.Peek == '<')
                    {
                        // Reads one parameter, then needs ">" to finish the list or "," to read
                        // another; the position is moved past ">" after the loop.
                        this.pos++;
                        while (true)
                        {
                            parameters.Add(this.ReadVariableName());
                            this.SkipTrivia();
                            if (this.Peek == '>')
                                break;
                            this.Expect(",");
                        }
                        this.pos++;
                    }
                    // Checked here, before NamedTemplate builds its dictionary, so that the
                    // message names the module and points at "module".
                    var dup = parameters.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
                    if (dup != null)
                        throw new ParseException($"Module {name} has parameter {dup.Key} twice.", wordStart);
                    // Names are unique within one block, ignoring case; a module of the same name
                    // in another block is allowed.
                    if (templates.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
                        throw new ParseException($"Module {name} is declared twice in the same block.", wordStart);
                    templates.Add(new NamedTemplate(name, parameters, this.ParseBlock()));
                    // Modules go into templates rather than into statements, so null tells
                    // ParseContents to add nothing.
                    return null;
                }
        }

        // Level text is matched ignoring case, so "Log-warning" gives Warning. Enum.TryParse also
        // accepts numbers: IsDefined rejects numbers out of range, and the digit check rejects
        // numbers in range such as "Log-1", which then fall through to ParseAction as operation
        // names. A bare "Log-" fails TryParse before word[4] is read.
        if (word.StartsWith("Log-", StringComparison.OrdinalIgnoreCase) && Enum.TryParse<LogLevel>(word[4..], true, out var level) && Enum.IsDefined(level) && !char.IsDigit(word[4]))
        {
            var message = this.ReadValue(";");
            this.Expect(";");
            return new LogStatement(level, message);
        }

        return this.ParseAction(word, wordStart);
    }

    private QualifiedName ToQualifiedName(string name, int start)
    {
        int sep = name.IndexOf("::", StringComparison.Ordinal);
        // Only "Name" or "Ns::Name" is allowed, so "::Name", "Ns::" and "a::b::c" are rejected
        // here with the statement's position rather than split by QualifiedName.
        if (sep == 0 || name.EndsWith("::", StringComparison.Ordinal) || (sep >= 0 && name.IndexOf("::", sep + 2, StringComparison.Ordinal) >= 0))
            throw new ParseException($"\"{name}\" is not a valid name; expected Name or Namespace::Name.", start);
        return new QualifiedName(name);
    }

    private ActionStatement ParseAction(string name, int start)
    {
        var actionName = this.ToQualifiedName(name, start);

        var positional = new List<string>();
        this.SkipTrivia();
        // Positional values come first, with optional commas between them, until ";" or "(" starts
        // the named arguments. A "(" right after a value's text belongs to that value, so "Op
        // $F(x);" has the single positional value "$F(x)". The AtEnd test lets Expect report a
        // missing ";".
        while (this.Peek is not ';' and not '(' && !this.AtEnd)
        {
            positional.Add(this.ReadValue(";,("));
            this.SkipTrivia();
            if (this.Peek == ',')
                this.pos++;
        }

        var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var outs = new Dictionary<string, RuntimeVariableName>(StringComparer.OrdinalIgnoreCase);
        if (this.Peek == '(')
            this.ParseNamedArguments(args, outs);
        this.Expect(";");
        return new ActionStatement(actionName, args, null, outs, positional);
    }

    /// <summary>
    /// ( Name: value, Output =&gt; $variable, ... )
    /// </summary>
    private void ParseNamedArguments(Dictionary<string, string> args, Dictionary<string, RuntimeVariableName> outs)
    {
        this.Expect("(");
        this.SkipTrivia();
        // Empty parentheses "()" give no arguments.
        if (this.Peek == ')')
        {
            this.pos++;
            return;
        }

        while (true)
        {
            this.SkipTrivia();
            int argStart = this.pos;
            var name = this.ReadWord();
            // A name may appear only once across inputs and outputs together, ignoring case, so
            // "(A: 1, a => $x)" is rejected.
            if (args.ContainsKey(name) || outs?.ContainsKey(name) == true)
                throw new ParseException($"Argument {name} is given twice.", argStart);

            this.SkipTrivia();
            // ReadWord stops at a single ":", so in "Name: value" the name ends cleanly before the
            // ":" is checked.
            if (outs != null && this.Next("=>"))
            {
                outs[name] = this.ReadVariableName();
            }
            else
            {
                this.Expect(":");
                // The value ends at "," or ")" outside parentheses, so "(A: $F(1, 2))" keeps
                // "$F(1, 2)" whole.
                args[name] = this.ReadValue(",)");
            }

            this.SkipTrivia();
            if (this.Peek == ')')
            {
                this.pos++;
                return;
            }
            this.Expect(",");
        }
    }

    private ExecutionDirective ParseDirective()
    {
        var directive = new ExecutionDirective();
        this.SkipTrivia();
        // Directives are read up to the block's "{"; "with { ... }" has none and keeps the default
        // ExecutionDirective.
        while (this.Peek != '{')
        {
            int keyStart = this.pos;
            var key = this.ReadWord();
            string value = null;
            this.SkipTrivia();
            // The value is optional: "async" or "lock" on its own leaves the token null.
            if (this.Peek == '=')
            {
                this.pos++;
                value = this.ReadValue(",{");
            }

            switch (key.ToLowerInvariant())
            {
                case "async":
                    directive.Asynchronous = true;
                    directive.AsyncToken = value;
                    break;
                case "lock":
                    directive.Exclusive = true;
                    directive.ExclusiveToken = value;
                    break;
                case "retry":
                    // int.TryParse fails on a missing value, so a bare "retry" is an error just
                    // like "retry = -1".
                    directive.RetryCount = int.TryParse(value, out var retry) && retry >= 0 ? retry : throw new ParseException("retry must be a whole number, as in retry = 3.", keyStart);
                    break;
                case "timeout":
                    // Must be above zero, so "timeout = 0" is an error.
                    directive.Timeout = int.TryParse(value, out var timeout) && timeout > 0 ? timeout : throw new ParseException("timeout must be a number of seconds, as in timeout = 60.", keyStart);
                    break;
                default:
                    if (key is not ("isolation" or "credentials"))
                        this.errors.Add(new ScriptErrorInfo(ScriptErrorLevel.Warning, $"Unknown directive \"{key}\"; it is passed on to the host.", this.LocationAt(keyStart)));
                    // A bare key stores "true", so "isolation" alone makes Isolation() true; a
                    // repeated key overwrites the earlier value.
                    directive.Others[key] = value ?? "true";
                    break;
            }

            this.SkipTrivia();
            // Directives are separated by commas; anything other than "," or "{" after a directive
            // is an error.
            if (this.Peek == ',')
                this.pos++;
            else if (this.Peek != '{')
                throw new ParseException("Expected , or { in the with directives.", this.pos);
            this.SkipTrivia();
        }

        return directive;
    }

    // predicate := and ('||' and)* ; and := unary ('&&' unary)* ; unary := '!' unary | '(' predicate ')' | value [('=='|'!=') value]
    private ScriptPredicate ParsePredicate()
    {
        // Operators group to the left, and ParseAnd binds more tightly, so "a || b && c" gives
        // Group(a, Group(b, c, true), false).
        var left = this.ParseAnd();
        // SkipTriviaThen only skips whitespace and comments inside the loop condition; it always
        // returns true.
        while (this.SkipTriviaThen() && this.Next("||"))
            left = new ScriptPredicate.Group(left, this.ParseAnd(), false);
        return left;
    }
    private ScriptPredicate ParseAnd()
    {
        var left = this.ParseUnary();
        while (this.SkipTriviaThen() && this.Next("&&"))
            left = new ScriptPredicate.Group(left, this.ParseUnary(), true);
        return left;
    }
    private ScriptPredicate ParseUnary()
    {
        this.SkipTrivia();
        // A "!" that starts "!=" belongs to a comparison, not a negation.
        if (this.Peek == '!' && !this.Ahead("!="))
        {
            this.pos++;
            return new ScriptPredicate.Not(this.ParseUnary());
        }
        if (this.Peek == '(')
        {
            this.pos++;
            var inner = this.ParsePredicate();
            this.Expect(")");
            return inner;
        }

        // The left value stops at "{" or ")", or at "==", "!=", "&&" or "||"; a single "=", "!",
        // "&" or "|" stays inside the value. For example, "$a == 1 {" gives Comparison("$a", "1",
        // true).
        var left = this.ReadValue(PredicateStops);
        this.SkipTrivia();
        if (this.Next("=="))
            return new ScriptPredicate.Comparison(left, this.ReadValue(PredicateStops), true);
        if (this.Next("!="))
            return new ScriptPredicate.Comparison(left, this.ReadValue(PredicateStops), false);
        // A value with no operator after it is a truth test.
        return new ScriptPredicate.Truth(left);
    }
    private const string PredicateStops = "{)=!&|";

    private ScopedStatementBlock ParseBlock()
    {
        this.Expect("{");
        // Comments read between the header and "{" would otherwise describe the first statement of
        // the body.
        this.comments.Clear();
        var block = this.ParseContents(topLevel: false);
        // The nested ParseContents stops in front of "}", and here it is consumed; an unclosed
        // block is reported as a missing "}" before the end of the script.
        this.Expect("}");
        return block;
    }

    /// <summary>
    /// Reads a quoted value, or a bare one up to a stop character outside parentheses or the end
    /// of the line, and checks that it is a valid processed string. Returns the text without
    /// quotes.
    /// </summary>
    private string ReadValue(string stops)
    {
        this.SkipTrivia();
        int start = this.pos;
        string value;
        if (this.Peek == '"')
        {
            this.pos++;
            var sb = new StringBuilder();
            while (true)
            {
                if (this.AtEnd)
                    throw new ParseException("Missing closing quote.", start);
                char c = text[this.pos++];
                if (c == '"')
                    break;
                sb.Append(c);
                // A backtick copies the next character as well, so a backtick before a quote does
                // not end the string; the escape stays in the value for ProcessedString. A quoted
                // value may be empty.
                if (c == '`' && !this.AtEnd)
                    sb.Append(text[this.pos++]);
            }
            value = sb.ToString();
        }
        else
        {
            while (!this.AtEnd)
            {
                char c = this.Peek;
                // A bare value ends at the end of its line or at "#", so a trailing comment is not
                // part of it.
                if (c is '\n' or '\r' or '#')
                    break;
                if (c == '`')
                {
                    // The escaped character is skipped without being examined, so "`;" does not
                    // end the value; Math.Min keeps a backtick at the very end of the text from
                    // moving pos past it.
                    this.pos = Math.Min(this.pos + 2, text.Length);
                    continue;
                }
                // A "(" right after a value character opens a function's arguments and is skipped
                // whole to its matching ")". After whitespace, "(" or "," it is examined as an
                // ordinary character and may be a stop.
                if (c == '(' && this.pos > start && !char.IsWhiteSpace(text[this.pos - 1]) && text[this.pos - 1] is not ('(' or ','))
                {
                    int close;
                    try
                    {
                        close = ProcessedString.FindClose(text, this.pos);
                    }
                    catch (FormatException)
                    {
                        throw new ParseException("Missing ) in value.", this.pos);
                    }
                    this.pos = close + 1;
                    continue;
                }
                // "!", "=", "&" and "|" stop the value only when they begin "!=", "==", "&&" or
                // "||".
                if (stops.Contains(c) && !(c == '!' && !this.Ahead("!=")) && !(c == '=' && !this.Ahead("==")) && !(c == '&' && !this.Ahead("&&")) && !(c == '|' && !this.Ahead("||")))
                    break;
                this.pos++;
            }

            // Trimming drops the spaces that the scan takes in before the stop character.
            value = text[start..this.pos].Trim();
            if (value.Length == 0)
                throw new ParseException("Expected a value.", start);
        }

        try
        {
            // Parsed only to check it; the raw text is what is returned.
            ProcessedString.Parse(value);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            // The error is moved to the start of the value so that its line is reported correctly.
            throw new ParseException(ex.Message, start);
        }

        return value;
    }

    private RuntimeVariableName ReadVariableName()
    {
        this.SkipTrivia();
        int start = this.pos;
        // At most one leading sigil character is taken.
        if (!this.AtEnd && RuntimeVariableName.GetType(this.Peek) != null)
            this.pos++;
        while (!this.AtEnd && RuntimeVariableName.IsNameChar(this.Peek))
            this.pos++;
        return RuntimeVariableName.TryParse(text[start..this.pos])
            ?? throw new ParseException("Expected a variable name such as $name, @name or %name.", start);
    }

    /// <summary>
    /// A name: letters, digits, "_", "-", "." and "::".
    /// </summary>
    private string ReadWord()
    {
        this.SkipTrivia();
        int start = this.pos;
        // "::" is taken as a pair, so "Ns::Name" is one word, while a single ":" as in "Name:
        // value" ends the word.
        while (!this.AtEnd && (char.IsLetterOrDigit(this.Peek) || this.Peek is '_' or '-' or '.' || this.Ahead("::")))
            this.pos += this.Ahead("::") ? 2 : 1;
        if (this.pos == start)
            throw new ParseException(this.AtEnd ? "Unexpected end of script." : $"Unexpected \"{this.Peek}\".", start);
        return text[start..this.pos];
    }
    private bool TryWord(string word)
    {
        // pos is rewound on a miss, so the next SkipTrivia reads the same comments again; the
        // saved count lets the copies added here be dropped. A blank line may have cleared the
        // list, in which case nothing is removed.
        int start = this.pos, commentCount = this.comments.Count;
        this.SkipTrivia();
        // The match is case-sensitive and must end before a letter or digit, so "elsewhere" does
        // not match "else".
        if (this.Ahead(word) && (this.pos + word.Length == text.Length || !char.IsLetterOrDigit(text[this.pos + word.Length])))
        {
            this.pos += word.Length;
            return true;
        }

        // not there: the comments read on the way belong to what follows
        if (this.comments.Count >= commentCount)
            this.comments.RemoveRange(commentCount, this.comments.Count - commentCount);
        this.pos = start;
        return false;
    }

    private void Expect(string token)
    {
        this.SkipTrivia();
        if (!this.Next(token))
            throw new ParseException(this.AtEnd ? $"Expected {token} before the end of the script." : $"Expected {token} but found \"{this.Peek}\".", this.pos);
    }
    private bool Next(string token)
    {
        if (!this.Ahead(token))
            return false;
        this.pos += token.Length;
        return true;
    }
    /// <summary>
    /// Ordinal and case-sensitive; a token longer than the rest of the text does not match.
    /// </summary>
    private bool Ahead(string token) => string.CompareOrdinal(text, this.pos, token, 0, token.Length) == 0;
    private bool AtEnd => this.pos >= text.Length;
    /// <summary>
    /// Returns '\0' at the end, so callers can compare characters without a bounds check.
    /// </summary>
    private char Peek => this.AtEnd ? '\0' : text[this.pos];

    /// <summary>
    /// Skips whitespace and comments; "##AH:" lines are headers, other comment lines are kept
    /// as the description of a block that may follow.
    /// </summary>
    private void SkipTrivia()
    {
        while (!this.AtEnd)
        {
            if (char.IsWhiteSpace(this.Peek))
            {
                // a blank line parts comments from the block below
                if (this.Peek == '\n' && text.AsSpan(0, this.pos).TrimEnd(" \t\r").EndsWith("\n"))
                    this.comments.Clear();
                this.pos++;
            }
            else if (this.Peek == '#')
            {
                // The comment runs to the end of its line; the '\n' is left for the whitespace
                // branch so that the blank-line check sees it.
                int end = text.IndexOf('\n', this.pos);
                if (end < 0)
                    end = text.Length;
                var line = text[this.pos..end].TrimEnd('\r');
                // Other "##" lines are dropped; a "#" line is kept without its "#" and one space,
                // so "# Deploy" becomes "Deploy".
                if (line.StartsWith("##AH:", StringComparison.Ordinal))
                    this.headers.Add(line[5..]);
                else if (!line.StartsWith("##", StringComparison.Ordinal))
                    this.comments.Add(line.Length > 1 && line[1] == ' ' ? line[2..] : line[1..]);
                this.pos = end;
            }
            else
            {
                break;
            }
        }
    }
    private bool SkipTriviaThen()
    {
        this.SkipTrivia();
        return true;
    }
    private string TakeComments()
    {
        // Lines are joined with Environment.NewLine; the result is null when there are none.
        var description = this.comments.Count > 0 ? string.Join(Environment.NewLine, this.comments) : null;
        this.comments.Clear();
        return description;
    }

    /// <summary>
    /// Skips the rest of a statement that has an error: up to and past its ";" or its closing
    /// "}", or up to the "}" of the enclosing block.
    /// </summary>
    private void Recover(int start)
    {
        // Rescans from the statement's start at depth 0, so the statement's own braces are
        // counted.
        this.pos = start;
        int depth = 0;
        bool quoted = false;
        while (!this.AtEnd)
        {
            char c = text[this.pos];
            if (c == '`')
            {
                this.pos += 2;
                continue;
            }
            // Quotes are tracked so that ";" or braces inside a string are ignored; a newline ends
            // an unclosed quote so that a missing quote cannot swallow the rest of the text.
            if (c == '"')
                quoted = !quoted;
            else if (c == '\n')
                quoted = false;
            else if (!quoted && c == '{')
                depth++;
            else if (!quoted && c == '}')
            {
                // A "}" at depth 0 belongs to the enclosing block and is left for it; a "}" that
                // brings the depth back to 0 ends the statement's own block and is consumed.
                if (depth == 0)
                    break;
                if (--depth == 0)
                {
                    this.pos++;
                    break;
                }
            }
            else if (!quoted && c == ';' && depth == 0)
            {
                this.pos++;
                break;
            }
            this.pos++;
        }

        // A backtick at the very end can move pos two past the last character.
        this.pos = Math.Min(this.pos, text.Length);
        // Comments gathered in the failed statement must not describe the next one.
        this.comments.Clear();
    }

    /// <summary>
    /// Used for a stray top-level "}", at the current position.
    /// </summary>
    private void Error(string message) => this.errors.Add(new ScriptErrorInfo(ScriptErrorLevel.Error, message, this.LocationAt(this.pos)));

    private int LineAt(int position)
    {
        // The line number is 1-based and counts each '\n' before the position.
        int line = 1;
        for (int i = 0; i < position && i < text.Length; i++)
        {
            if (text[i] == '\n')
                line++;
        }
        return line;
    }
    private ScriptLocation LocationAt(int position)
    {
        int lineStart = position > 0 ? text.LastIndexOf('\n', Math.Min(position, text.Length) - 1) + 1 : 0;
        return new ScriptLocation(this.LineAt(position), position - lineStart + 1);
    }

    private sealed class ParseException(string message, int position) : Exception(message)
    {
        /// <summary>
        /// An offset into the text, turned into a line and column only when the error is recorded.
        /// </summary>
        public int Position { get; } = position;
    }
}
