/*
 * Resolves account sets from the text entries of text type AccountSetTypeNo, by name or by number.
 * Only texts in the company's own language count. Each lookup returns null unless exactly one text
 * matches, and the match is converted into an AccountSet carrying the text's number and
 * description.
 */
namespace ElbeDor.Connector.BelnoRa
{
    using System.Linq;
    using Visma.BusinessModel;
    using ElbeDor.Connector.BelnoRa.Entities;

    public partial class BelnoRaClient
    {
        #region IBelnoRaAccountSetClient
        /// <summary>
        /// Text type number passed to GetTextsByTypeNo by both lookups.
        /// </summary>
        private const int AccountSetTypeNo = 18;

        public AccountSet GetAccountSetByName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // Each call reads the company information and all texts of this type again, with
            // nothing cached between calls.
            var inputLanguageNo = this.GetCompanyInformation().LanguageNo;
            var accountSets = this.GetTextsByTypeNo(AccountSetTypeNo);
            // The name comparison is ordinal and ignores case, so "Sales" and "SALES" both match,
            // but a text in another language does not.
            var accountSetTexts = from t in accountSets where string.Equals(t.Description, name, System.StringComparison.OrdinalIgnoreCase) && t.LanguageNo == inputLanguageNo select t;

            // No match and duplicate matches (for example two texts whose descriptions differ only
            // in case) both give null rather than an error.
            if (accountSetTexts.Count() != 1)
            {
                return null;
            }

            return ToAccountSet(accountSetTexts.First());
        }

        public AccountSet GetAccountSetByNo(long no)
        {
            if (no == 0)
            {
                return null;
            }

            var inputLanguageNo = this.GetCompanyInformation().LanguageNo;
            var accountSets = this.GetTextsByTypeNo(AccountSetTypeNo);
            // Number lookups are also limited to the company language, so a set with texts only in
            // other languages is not found.
            var accountSetTexts = from t in accountSets where t.No == no && t.LanguageNo == inputLanguageNo select t;

            if (accountSetTexts.Count() != 1)
            {
                return null;
            }

            return ToAccountSet(accountSetTexts.First());
        }
        #endregion

        #region Account Set Entities handling
        private AccountSet ToAccountSet(Text input)
        {
            return new AccountSet
            {
                No = input.No,
                Name = input.Description
            };
        }
        #endregion
    }
}
