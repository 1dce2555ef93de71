/*
 * Returns the base class's wrapped JavaScript inside a ClientActionResult rather than a script
 * tag, and caches script files under a separate key.
 */
namespace SelteRo.Common.Actions
{
    public abstract class ClientActionImplBase : JavascriptActionImplBase, IClientActionImpl
    {
        protected override string CacheKey { get => "SelteRo.ClientActions.JavaScriptFiles"; }

        public override IActionResult Execute(ActionContext context)
        {
            var result = new ClientActionResult();
            result.ExecutableCode = ComputeExecutableJsCode(context);

            return result;
        }
    }
}
