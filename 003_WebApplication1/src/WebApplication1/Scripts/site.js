// Small helpers shared by the pages.
// post(url, data): POST with the page's anti-forgery token; then reloads the page (actions that answer JSON/OK).
function post(url, data, done) {
    data = data || {};
    var token = $('input[name="__RequestVerificationToken"]').first().val();
    if (token) data.__RequestVerificationToken = token;
    return $.post(url, data).done(function (r) {
        if (done) done(r); else location.reload();
    });
}
// modal(url): loads a partial view into #modal.
function modal(url) {
    if (!$('#modal').length) $('main').append('<div id="modal"></div>');
    $('#modal').load(url);
    return false;
}
