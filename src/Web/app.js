fetch('/v1/status').then(function (response) { return response.json(); }).then(function (status) {
    document.getElementById('version').textContent = status.version;
});
