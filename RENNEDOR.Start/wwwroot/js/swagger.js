// Loaded by the Swagger UI page: sends the cookies of this server with every "Try it out" call,
// so the calls that need a signed-in My Obsarix user work from the documentation page.
window.addEventListener('load', function () {
    if (window.ui && window.ui.getConfigs) {
        window.ui.getConfigs().requestInterceptor = function (request) {
            request.credentials = 'include';
            return request;
        };
    }
});
