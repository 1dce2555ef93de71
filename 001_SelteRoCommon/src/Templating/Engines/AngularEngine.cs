/*
 * Renders a template as an AngularJS app. RegisterIncludes puts AngularJS and a shared 'seltero'
 * module on the page. Render writes a div holding the model as JSON and a script that creates a
 * module and controller for this instance and bootstraps them on that div.
 */
using System;
using System.Text.RegularExpressions;

using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace SelteRo.Common.Templating.Engines
{
    public class AngularEngine : ITemplateEngine
    {
        public void RegisterIncludes(AppInfo app, Page page)
        {
            // AngularJS and the shared 'seltero' module are registered once per page by key, and
            // each app module lists it as a dependency.
            ClientResManager.RegisterHeadJs(page, app, "mivovoAngular", app.BaseUrl + "/static/angular/angular.min.js");
            ClientResManager.RegisterJsScript(page, app, "selteroModule",
                "var seltero = angular.module('seltero', []);");
        }

        public void Render(AppInfo app, Control container, string uniqueId, object model, TemplateDefinition template, TemplateView view, SettingsDictionary parameters = null)
        {
            // The view's EntryPoint becomes a directive attribute: a hyphen goes before each
            // capital and the whole is lowercased, so "mainView" gives data-main-view. The
            // directive's markup URL is the template's Url plus "/" plus TemplateFile.
            var ctl = new HtmlGenericControl("div");

            // The uniqueId is part of the module, controller and block names, so several instances
            // on one page stay apart. An array model goes to $scope.list, with its first item or
            // null in $scope.model. The script relies on jQuery for $.isArray and the block
            // lookup.
            ctl.InnerHtml = string.Format(@"
<script>

setTimeout(function() {{
    angular.module('SelteRo{0}App', [ 'seltero' ]).controller('SelteRo{0}Ctl', function($scope, $http, $templateCache) {{

        $scope.model = {1};
        if ($.isArray($scope.model)) {{
            $scope.list = $scope.model;
             $scope.model = $scope.list ? $scope.list[0] : null;
        }}

    }});
    angular.bootstrap($('#SelteRo{0}Block'), ['SelteRo{0}App']);
}},1);

</script>
<div id=""SelteRo{0}Block"" data-ng-controller=""SelteRo{0}Ctl"">
    <div data-{2}="""" data-template-url=""{3}""></div>
</div>

", uniqueId,  new Json.JsonSerializer().Serialize(model, "*"), Regex.Replace( view.EntryPoint, "[A-Z]", "-$0").ToLower(), template.Url + "/" + view.TemplateFile  );

            container.Controls.Add(ctl);
        }
    }
}
