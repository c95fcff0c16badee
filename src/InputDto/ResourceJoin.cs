using Abp.Collections.Extensions;
using Abp.Extensions;
using Abp.Runtime.Validation;
using Abp.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static Bpm.DynamicQL.Utils.CommonHelper;

namespace Bpm.DynamicQL.InputDto
{
    /// <summary>
    /// One join between two aliased tables; Normalize throws when Tid or Sid is missing.
    /// </summary>
    public class ResourceJoin : IShouldNormalize
    {
        /// <summary>
        /// Entity table short name indicates part will be joined
        /// </summary>
        public string Sid { get; set; }
        /// <summary>
        /// Entity table short name indicates part will join on
        /// </summary>
        public string Tid { get; set; }
        /// <summary>
        /// Table column which will be linked to Tid table column
        /// </summary>
        public string Sf { get; set; }
        /// <summary>
        /// Table column which will be linked to Sid table column
        /// </summary>
        public string Tf { get; set; }
        /// <summary>
        /// Table join "INNER", "OUTER", ect. 
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// Comparison operator used to link the source column with the target column
        /// </summary>
        public string On { get; set; }
        /// <summary>
        /// <see cref="ResourceQuery"/> object to create a hierarchy which causes a space need to be filled on where clause with "(...)" between "binary operators". Ex below
        /// <code>
        /// Col1 = Val1 and (Col2 = Val2 or Col3 = Val3) and Col4 = Val4
        /// </code>
        /// </summary>
        public ResourceQuery Query { get; set; }

        /// <summary>
        /// A method to normalize <see cref="ResourceJoin"/> inner fields
        /// </summary>
        public void Normalize()
        {
            // Foreign keys are normalized before the null checks, so a null Tf or Sf silently
            // becomes "Id" and never throws.
            Tf = NormalizeForeignKeys(Tf);
            Sf = NormalizeForeignKeys(Sf);
            // Null is rejected but an empty string passes, and RemoveCharacters may also reduce it
            // to empty.
            if (Tid == null)
                throw new UserFriendlyException("Please specify target in join query ex: tid:'targetTable targetAltName' ");

            if (Sid == null)
                throw new UserFriendlyException("Please specify source in join query ex: sid:'sourceTable sourceAltName'");

            Tid = RemoveCharacters(Tid);
            Sid = RemoveCharacters(Sid);
            // Type and On never end up null: a null Type becomes "INNER JOIN" and a null On
            // becomes "=".
            Type = NormalizeJoinType(Type);
            On = NormalizeJoinOn(On);
        }

        private static string RemoveCharacters(string Value)
        {
            return Regex.Replace(Value, TextNumberDotUnderline_Regex, string.Empty);
        }

        private static string NormalizeForeignKeys(string Key)
        {
            // Null or any casing of "id" maps to "Id"; audit columns get canonical casing, and
            // everything else is only stripped.
            if (Key is null || Key.ToUpper().Equals("ID")) { return "Id"; }

            switch (Key.ToUpper())
            {
                case "CREATORUSERID":
                    return "CreatorUserId";
                case "CREATIONTIME":
                    return "CreationTime";
                case "LASTMODIFIERUSERID":
                    return "LastModifierUserId";
                case "LASTMODIFICATIONTIME":
                    return "LastModificationTime";
                case "DELETERUSERID":
                    return "DeleterUserId";
                case "DELETIONTIME":
                    return "DeletionTime";
                default:
                    {
                        return RemoveCharacters(Key);
                    }
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive; any unrecognised text, such as "GREATER" or "==",
        /// falls back to "=".
        /// </summary>
        private static string NormalizeJoinOn(string JoinOn)
        {
            if (JoinOn == null) { return "="; }
            switch (JoinOn)
            {
                case ("<>" or "!=" or "not equals" or "not equal"):
                    return "<>";
                case (">" or "greater"):
                    return ">";
                case (">=" or "greater or equals" or "greater or equal"):
                    return ">=";
                case ("<" or "less"):
                    return "<";
                case ("<=" or "less or equals" or "less or equal"):
                    return "<=";
                default:
                    return "=";
            }
        }

        private static string NormalizeJoinType(string JoinType)
        {
            var allowedWords = new HashSet<string> { "join", "outer", "inner", "left", "right", "cross" };
            return RemoveInvalidWords(JoinType, allowedWords);
        }
        /// <summary>
        /// Keeps only whole words from the allow-list, compared in any case, in their original order
        /// and as given. "LEFT JOIN" yields "LEFT JOIN" and "left outer join x" yields "left outer
        /// join"; a non-null input with no allowed word returns an empty string, not the default.
        /// </summary>
        private static string RemoveInvalidWords(string joinType, HashSet<string> allowedWords)
        {
            if (joinType == null) return "INNER JOIN";

            // Splits on spaces only, so words joined by tabs or newlines stay one token and are
            // dropped.
            var words = joinType.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            var validWords = new List<string>();

            foreach (var word in words)
            {
                if (allowedWords.Contains(word.ToLower()))
                {
                    validWords.Add(word);
                }
            }

            return string.Join(" ", validWords);
        }
    }
}
