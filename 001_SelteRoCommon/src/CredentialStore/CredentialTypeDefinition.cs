/*
 * Plain settable description of a credential type: id, localized title and help text, parameter
 * definitions, settings, and the For and NotFor strings. Settings starts empty and Parameters
 * starts null.
 */
using SelteRo.Common.Config;
using System.Collections.Generic;

namespace SelteRo.Common.CredentialStore
{
    public class CredentialTypeDefinition
    {
        public StringsDictionary Settings { get; set; } = new StringsDictionary();

        public string For { get; set; }

        public string NotFor { get; set; }

        public string Id { get; set; }

        public LocalizedContent Title { get; set; }

        public LocalizedContent HelpText { get; set; }

        public List<ParameterDefinition> Parameters { get; set; }
    }
}
