/*
 * Plain settable holder for an entry's id, name and SettingsDictionary model.
 */
using System;

namespace SelteRo.Common.CredentialStore
{
    public class EntrySaveResult
    {
        public Guid entryId { get; set; }
        public SettingsDictionary model { get; set; }
        public string entryName { get; set; }
    }
}
