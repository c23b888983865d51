/* Shows the built-in notice while the name is one of the built-in tasks' names (the notice's first bold element
   names it). The scope notices stay as the server rendered them. */
var CreateOrEditTaskPage = {
    Init: function (o) {
        var $name = $('#' + o.RoleNameId), $box = $('#' + o.InfoBoxId);
        function update() {
            var name = $.trim($name.val() || '');
            var builtIn = $.inArray(name, o.BuiltIns) >= 0;
            $box.find('b').first().text(name);
            $box.toggle(builtIn);
        }
        $name.on('input change', update);
        update();
    }
};
