/*
 * Supplies the three match modes in two forms. One is an observable list of options that pair each
 * mode with caption and description text from resources. The other is a static provider that
 * returns the bare mode values and maps each to a fixed English name. Both list Standard, Exact
 * and Relaxed in that order, so adding a member to MatchModes means updating the collection
 * constructor, GetAll and the switch together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GeocodeAddin.Properties;

namespace GeocodeAddin.Model
{
    public class MatchModesCollection : ObservableCollection<MatchModeOption>
    {
        public MatchModesCollection()
        {
            Add(new MatchModeOption
                    {
                        Id = MatchModes.Standard,
                        Caption = Resources.MatchModes_Standard,
                        Description = Resources.MatchModes_Standard_Description
                    });
            Add(new MatchModeOption
                    {
                        Id = MatchModes.Exact,
                        Caption = Resources.MatchModes_Exact,
                        Description = Resources.MatchModes_Exact_Description
                    });
            Add(new MatchModeOption
                    {
                        Id = MatchModes.Relaxed,
                        Caption = Resources.MatchModes_Relaxed,
                        Description = Resources.MatchModes_Relaxed_Description
                    });
        }
    }

    public class MatchModeOption
    {
        public MatchModes Id { get; set; }
        public string Caption { get; set; }
        public string Description { get; set; }
    }

    public static class MatchModesProvider
    {
        public static IEnumerable<MatchModes> GetAll()
        {
            // A new list is built on each call, so a caller that changes the result does not
            // affect later calls.
            var availableModes = new List<MatchModes>
                                     {
                                         MatchModes.Standard,
                                         MatchModes.Exact,
                                         MatchModes.Relaxed
                                     };
            return availableModes;
        }

        /// <summary>
        /// Returns a fixed name that does not depend on resources or culture. A value outside the
        /// three members, such as (MatchModes)7, reaches the default branch and throws
        /// ArgumentOutOfRangeException naming the mode parameter.
        /// </summary>
        public static string GetMatchModeString(MatchModes mode)
        {
            switch (mode)
            {
                case MatchModes.Exact:
                    return "Exact";
                case MatchModes.Standard:
                    return "Standard";
                case MatchModes.Relaxed:
                    return "Relaxed";
                default:
                    throw new ArgumentOutOfRangeException("mode", mode, null);
            }
        }
    }
}
