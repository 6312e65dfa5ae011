(function () {
    function isEditable(element) {
        return element && (element.tagName === 'INPUT' || element.tagName === 'TEXTAREA' || element.isContentEditable);
    }

    document.addEventListener('focusin', function (e) {
        if (isEditable(e.target)) {
            callbackObj.onFocus();
        }
    });

    document.addEventListener('focusout', function (e) {
        if (isEditable(e.target)) {
            callbackObj.onBlur();
        }
    });
})();
