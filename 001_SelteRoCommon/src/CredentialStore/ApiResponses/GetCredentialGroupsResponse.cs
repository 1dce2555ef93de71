/*
 * An API response that is itself a list of ListItem entries, copied from the given sequence.
 */
using ElveZa.Lists.Models;
using System.Collections.Generic;

namespace SelteRo.Common.CredentialStore.ApiResponses
{
    internal class GetCredentialGroupsResponse : List<ListItem>, IApiResponse
    {
        public GetCredentialGroupsResponse(IEnumerable<ListItem> list) : base(list)
        { }
    }
}
