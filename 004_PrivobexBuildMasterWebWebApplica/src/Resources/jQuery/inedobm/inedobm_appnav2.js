/* The application search of the top bar: a Select2 box whose choices come from the server
   (applications in their groups) and the user's favorites; choosing one opens the application.
   On the header's hidden input, Select2 (its full build's compat input) searches only the choices it is given, not
   an ajax source: the applications are read from the server once and given to it. */
(function ($) {
    $.fn.inedobm_appnav = function (options) {
        var $input = this;
        var favorites = options.favorites ? [{ text: 'Favorites', children: options.favorites }] : [];
        $.ajax({ url: options.search_url, type: 'POST', dataType: 'json', data: { searchTerm: '' } }).done(function (data) {
            $input.select2({
                placeholder: options.placeholder,
                allowClear: false,
                minimumInputLength: 0,
                data: favorites.concat(data || []),
                templateResult: function (item) {
                    if (!item.id || !item.icon) return item.text;
                    return $('<span></span>').append($(item.icon)).append(document.createTextNode(' ' + item.text));
                }
            });
        });
        $input.on('select2:select', function (e) {
            var id = e.params.data.id;
            if (id && id.charAt(0) !== 'g')
                window.location.href = '/applications/' + encodeURIComponent(id) + '/overview';
        });
        $input.on('select2:open', function () {
            var $drop = $('.select2-dropdown');
            if ($drop.find('.appnav-links').length) return;
            var $links = $('<div class="appnav-links"></div>').append($('<a></a>').attr('href', options.all_apps_url).text('All applications'));
            if (options.create_new_url)
                $links.append($('<a></a>').attr('href', options.create_new_url).text('Create application'));
            $drop.append($links);
        });
        return this;
    };
})(jQuery);
