/*
 * Flattens a connector's data entries into one SettingsDictionary for API responses, collecting
 * the custom entries into a single list.
 */
using ElveZa.Connectors.Models;
using ElveZa.Lib.Helpers.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelteRo.Common.Api
{
    static class ConnectorExtensions
    {
        public static SettingsDictionary WithGroupedCustomData(this IEnumerable<ConnectorData> connectorData)
        {
            // Null input throws; an empty sequence yields an empty dictionary with no CustomData
            // key.
            if (connectorData == null) throw new ArgumentNullException(nameof(connectorData));

            return new SettingsDictionary(connectorData
                .GroupBy(cd => cd.IsCustom)
                .SelectMany(g =>
                {
                    // Custom entries collapse into one CustomData key: A=1 (standard), B=2 and C=3
                    // (custom) give {A:1, CustomData:[{name:B,value:2},{name:C,value:3}]}.
                    if (g.Key)
                    {
                        return new List<KeyValuePair<string, object>> {
                            new KeyValuePair<string, object>("CustomData", 
                                g.Select(d => new ConnectorCustomData{ name = d.Key, value = d.Value }).ToList())
                        };

                    }

                    return g.Select(cd => new KeyValuePair<string, object>(cd.Key, cd.Value));
                }));

        }
    }
}
