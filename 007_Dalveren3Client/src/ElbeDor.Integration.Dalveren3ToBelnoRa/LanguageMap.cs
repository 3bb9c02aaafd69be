/*
 * Pairs an IETF language tag with a BelnoRa language number and resolves each side lazily through
 * the owner's Dalveren and Visma connectors. The first successful lookup on each side is cached. A
 * missing language throws a configuration error and leaves the field null, so the next access
 * tries the lookup again.
 */
using System;
using ElbeDor.Connector.Dalveren3;
using ElbeDor.Connector.Dalveren3.Dalveren3Api;
using ElbeDor.Connector.BelnoRa;

namespace ElbeDor.Integration
{
    internal class LanguageMap
    {
        private readonly Dalveren3ToBelnoRa _owner;
        public readonly String IetfTag;
        public readonly long LanguageNo;
        private Language _dalverenLanguage;
        private Connector.BelnoRa.Entities.Language _vismaLanguage;

        public LanguageMap(Dalveren3ToBelnoRa owner, string ietfTag, long no)
        {
            _owner = owner;
            IetfTag = ietfTag;
            LanguageNo = no;
        }

        public String Guid
        {
            // Reading Guid triggers the Dalveren 3 lookup and can throw if the tag is unknown.
            get { return DalverenLanguage.GUID; }
        }

        public Language DalverenLanguage
        {
            get
            {
                // Only a found language is stored, so the lookup runs once per map after it
                // succeeds.
                if (_dalverenLanguage == null)
                {
                    _dalverenLanguage = _owner.Dalveren.GetLanguageByIetfTag(IetfTag);
                    if (_dalverenLanguage == null)
                    {
                        throw new Dalveren3ToBelnoRaException("Configuration error. Language " + IetfTag + " does not exist in Dalveren 3.");
                    }
                }

                return _dalverenLanguage;
            }
        }

        public Connector.BelnoRa.Entities.Language VismaLanguage
        {
            get
            {
                if (_vismaLanguage == null)
                {
                    // Resolved by LanguageNo and cached the same way as the Dalveren 3 side.
                    _vismaLanguage = _owner.Visma.GetLanguageByNo(LanguageNo);
                    if (_vismaLanguage == null)
                    {
                        throw new Dalveren3ToBelnoRaException("Configuration error. Language " + LanguageNo + " does not exist in BelnoRa.");
                    }
                }

                return _vismaLanguage;
            }
        }
    }
}
