// Called through NodeServices with a cloud function's source; returns that source as a module
// that NodeServices can call: (callback, ...args) runs the source as the body of an async
// function with args in scope, and reports its result or its error through callback.
module.exports = function (callback, source) {
    callback(null, [
        'module.exports = function (callback, ...args) {',
        '    (async function () {',
        source,
        '    })().then(function (result) { callback(null, result); }, function (error) { callback(error); });',
        '};',
        ''
    ].join('\n'));
};
