using System.Text.RegularExpressions;

namespace Privobex.Web.HttpArgs
{
    /// <summary>
    /// The rules for the names that users type in forms: each method answers whether a name may be
    /// used, with the message that the form shows when it may not. An empty name is the field's
    /// Required check, not these.
    /// </summary>
    public static class CommonNameValidator
    {
        private const string EntityChars = "can contain only letters, digits, spaces, periods, underscores and dashes, and cannot start or end with a space.";
        private const string WordChars = "must start with a letter, digit or underscore and can contain only letters, digits, periods, underscores and dashes.";

        // Named things that are stored and shown: letters, digits, spaces and . _ -, with no space at either end.
        private static readonly Regex EntityName = new(@"^[A-Za-z0-9_.\-]([A-Za-z0-9_.\- ]*[A-Za-z0-9_.\-])?$");
        // Things that scripts name by word (plans, modules, raft items): a "raft::" prefix and ":"
        // belong to the reference, and a space ends the word.
        private static readonly Regex ScriptWord = new(@"^[A-Za-z0-9_][A-Za-z0-9_.\-]*$");
        // Variables are written $Name: letters, digits and _ only.
        private static readonly Regex VariableName = new(@"^[A-Za-z0-9_]+$");
        // Repository paths, as a sanitized application name gives them.
        private static readonly Regex RepositoryName = new(@"^[A-Za-z0-9_.\-]+(/[A-Za-z0-9_.\-]+)*$");

        public static ValidationResults Pipeline(string name) => Check(name, EntityName, 50, "A pipeline name", EntityChars);
        public static ValidationResults ReleaseTemplate(string name) => Check(name, EntityName, 50, "A release template name", EntityChars);
        public static ValidationResults Environment(string name) => Check(name, EntityName, 50, "An environment name", EntityChars);
        public static ValidationResults Server(string name) => Check(name, EntityName, 50, "A server name", EntityChars);
        public static ValidationResults ServerRole(string name) => Check(name, EntityName, 50, "A server role name", EntityChars);
        public static ValidationResults Credential(string name) => Check(name, EntityName, 50, "A credential name", EntityChars);
        public static ValidationResults ValidateCredential(string name) => Credential(name);
        public static ValidationResults ValidateSecureResource(string name) => Check(name, EntityName, 50, "A resource name", EntityChars);
        public static ValidationResults Raft(string name) => Check(name, ScriptWord, 50, "A raft name", WordChars);
        public static ValidationResults Plan(string name) => Check(name, ScriptWord, 100, "A plan name", WordChars);
        public static ValidationResults Module(string name) => Check(name, ScriptWord, 100, "A module name", WordChars);
        public static ValidationResults Script(string name) => Check(name, ScriptWord, 100, "A script name", WordChars);
        public static ValidationResults TextTemplate(string name) => Check(name, ScriptWord, 100, "A text template name", WordChars);
        public static ValidationResults Dockerfile(string name) => Check(name, ScriptWord, 100, "A Dockerfile name", WordChars);
        public static ValidationResults Variable(string name) => Check(name, VariableName, 50, "A variable name", "can contain only letters, digits and underscores (do not enter $).");
        public static ValidationResults DockerRepository(string name) => Check(name, RepositoryName, 255, "A repository name", "can contain only letters, digits, periods, underscores and dashes, with / between its parts.");

        private static ValidationResults Check(string name, Regex rule, int maxLength, string what, string allowed)
        {
            if (string.IsNullOrEmpty(name))
                return new ValidationResults(false, what + " is required.");
            if (name.Length > maxLength)
                return new ValidationResults(false, $"{what} can be at most {maxLength} characters long.");
            if (!rule.IsMatch(name))
                return new ValidationResults(false, what + " " + allowed);
            return ValidationResults.Valid;
        }
    }
}
