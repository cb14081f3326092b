// Loads a page of the example site in jsdom with the real jQuery, served in place of the CDN copy
// that the AjaxScripts control links, lets the page's proxies run, calls the Upload proxy on a
// file input, and prints what the callbacks put into the page, the form that Upload submitted
// (jsdom sends no form) and what the page's serializer makes of an object. Errors go to stderr.
// Usage: node proxies.js <page url>
const fs = require('fs');
const { JSDOM, ResourceLoader } = require('jsdom');

class Loader extends ResourceLoader {
    fetch(url, options) {
        if (url.startsWith('http://ajax.googleapis.com/ajax/libs/jquery/')) {
            return Promise.resolve(fs.readFileSync(require.resolve('jquery')));
        }
        return super.fetch(url, options);
    }
}

(async () => {
    const dom = await JSDOM.fromURL(process.argv[2], { runScripts: 'dangerously', resources: new Loader() });
    const window = dom.window, document = window.document;
    if (document.readyState !== 'complete') {
        await new Promise(resolve => window.addEventListener('load', resolve));
    }
    let form = null;
    window.HTMLFormElement.prototype.submit = function () {
        form = {
            inPage: document.body.contains(this),
            targetInPage: document.querySelector('iframe[name="' + this.target + '"]') !== null,
            action: this.action,
            fields: Array.from(this.elements).map(e => ({ name: e.name, type: e.type, value: e.value }))
        };
    };
    const file = document.createElement('input');
    file.type = 'file';
    file.id = 'photo';
    document.body.appendChild(file);
    try {
        window.IXNETRO.Calc.Upload('photo', "Tom's photo", function () { });
    } catch (e) {
        console.error(e);
    }
    const text = id => document.getElementById(id).textContent;
    for (let i = 0; i < 100 && !(text('sum') && text('total') && text('hello')); i++) {
        await new Promise(resolve => setTimeout(resolve, 100));
    }
    let source;
    try {
        source = window.eval(`__MTNtoSource({ Text: 'say "hi"\\n', Empty: null, List: [1, null] })`);
    } catch (e) {
        source = String(e);
    }
    console.log(JSON.stringify({ sum: text('sum'), total: text('total'), hello: text('hello'), form, source }));
    window.close();
})();
