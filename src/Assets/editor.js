'use strict';
// The editor page: Vditor in IR mode (plus a plain textarea as the source view), driven by the desktop
// host through window.editorApi; it answers with chrome.webview.postMessage. Results the host reads are
// returned synchronously, since a Promise reaches the host as {}.

const CDN = 'https://appassets/vditor';
const SCRIPTS = {
    katex: [CDN + '/dist/js/katex/katex.min.js?v=0.16.9', 'vditorKatexScript'],
    hljs: [CDN + '/dist/js/highlight.js/highlight.min.js?v=11.7.0', 'vditorHljsScript'],
    mermaid: [CDN + '/dist/js/mermaid/mermaid.min.js?v=11.6.0', 'vditorMermaidScript'],
};
const post = message => window.chrome.webview.postMessage(message);
const editorBox = document.getElementById('editor');
const source = document.getElementById('source');
let imageBase = '';
let sourceTimer = 0;
let mermaidId = 0;

window.onerror = (msg, src, line) => post({ type: 'jserror', msg: String(msg), src: src || '', line: line || 0 });

const ir = () => vd.vditor.ir.element;
const escapeHtml = text => text.replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;');
const literal = query => new RegExp(query.replace(/[.*+?^${}()|[\]\\]/g, '\\$&'), 'gi');

/** CJK characters count one each, other words by spaces. */
function countWords(text) {
    const cjk = /[\p{Script=Han}\p{Script=Hiragana}\p{Script=Katakana}\p{Script=Hangul}]/gu;
    const words = text.replace(cjk, ' ').split(/\s+/).filter(word => /[\p{L}\p{N}]/u.test(word));
    return (text.match(cjk) || []).length + words.length;
}

function headingElements() {
    return [...ir().querySelectorAll('h1,h2,h3,h4,h5,h6')].filter(h => !h.closest('.vditor-ir__preview'));
}

function pushHeadings() {
    const items = headingElements().map((h, idx) => {
        const copy = h.cloneNode(true);
        copy.querySelectorAll('.vditor-ir__marker').forEach(marker => marker.remove());
        return { level: Number(h.tagName[1]), text: copy.textContent.trim(), idx };
    });
    post({ type: 'headings', items });
}

function changed(markdown, silent) {
    const message = { type: 'changed', words: countWords(markdown) };
    if (silent) message.silent = true;
    post(message);
    pushHeadings();
}

/** The selection's range when it lies in the rich editor, else null. */
function editorRange() {
    const selection = getSelection();
    return selection.rangeCount && ir().contains(selection.getRangeAt(0).commonAncestorContainer)
        ? selection.getRangeAt(0) : null;
}

function select(range) {
    const selection = getSelection();
    selection.removeAllRanges();
    selection.addRange(range);
}

/** Text the view hides: previews' inner text, a node's markers (link address, math source...) unless it is expanded, fences. */
const hidden = el => el.closest('.vditor-ir__preview, [data-type$="-open-marker"], [data-type$="-close-marker"]')
    || el.closest('.vditor-ir__marker') && !el.closest('.vditor-ir__node--expand');

/** Selects the next case-insensitive literal match, in text the view shows, after the selection, wrapping at the end. */
function findNext(query) {
    if (!query) return false;
    const walker = document.createTreeWalker(ir(), NodeFilter.SHOW_TEXT,
        { acceptNode: node => hidden(node.parentElement) ? NodeFilter.FILTER_REJECT : NodeFilter.FILTER_ACCEPT });
    const nodes = [];
    const starts = [];
    let text = '';
    while (walker.nextNode()) {
        starts.push(text.length);
        nodes.push(walker.currentNode);
        text += walker.currentNode.data;
    }
    let from = 0;
    const current = editorRange();
    if (current) {
        const i = nodes.indexOf(current.endContainer);
        const after = nodes.findIndex(node => current.comparePoint(node, node.length) > 0);
        from = i >= 0 ? starts[i] + current.endOffset : after >= 0 ? starts[after] : text.length;
    }
    const re = literal(query);
    re.lastIndex = from;
    let match = re.exec(text);
    if (!match) {
        re.lastIndex = 0;
        match = re.exec(text);
    }
    if (!match) return false;
    // A start lies in the node it begins, an end in the node it closes.
    const locate = (pos, end) => {
        let i = starts.length - 1;
        while (i > 0 && (end ? starts[i] >= pos : starts[i] > pos)) i--;
        return [nodes[i], pos - starts[i]];
    };
    const range = document.createRange();
    range.setStart(...locate(match.index, false));
    range.setEnd(...locate(match.index + match[0].length, true));
    select(range);
    range.startContainer.parentElement.scrollIntoView({ block: 'center' });
    return true;
}

function replaceSelection(text) {
    editorRange()?.deleteContents();
    vd.insertValue(escapeHtml(text));
    // insertValue renders at once and fires no input event, so the next one must not be skipped.
    vd.vditor.ir.preventInput = false;
}

/** Inserts Markdown at the caret; a rule or table of contents gets a paragraph after it, a code or math block takes the caret inside. */
function insert(markdown) {
    if (!editorRange()) vd.focus();
    // A snippet that starts with --- is a rule here, not a document's front matter.
    vd.vditor.lute.SetYamlFrontMatter(false);
    vd.insertMD(markdown);
    vd.vditor.lute.SetYamlFrontMatter(true);
    const range = editorRange();
    if (!range) return;
    const toc = [...ir().querySelectorAll('.vditor-toc')].find(toc => toc.contains(range.startContainer));
    // Vditor fills a table of contents only on the next input (its renderToc).
    if (toc) toc.innerHTML = vd.vditor.outline.render(vd.vditor) || '[ToC]';
    const block = toc || /(^|\n)---\s*$/.test(markdown) && [...ir().querySelectorAll(':scope > hr')].find(hr => range.comparePoint(hr, 0) > 0);
    const code = range.startContainer.nodeType === Node.ELEMENT_NODE
        && range.startContainer.querySelector(':scope > .vditor-ir__marker--pre code')?.firstChild;
    if (block) {
        block.insertAdjacentHTML('afterend', '<p data-block="0">\n</p>');
        range.setStart(block.nextSibling, 0);
        range.collapse(true);
    } else if (code) {
        range.setStart(code, 0);
        range.setEnd(code, code.data.trimEnd().length);
    } else return;
    select(range);
}

function loadScript(name) {
    const [path, id] = SCRIPTS[name];
    return new Promise((resolve, reject) => {
        if (document.getElementById(id)) return resolve();
        const script = document.createElement('script');
        script.src = path;
        script.onerror = () => reject(new Error('cannot load ' + path));
        script.onload = () => {
            if (!document.getElementById(id)) script.id = id;
            resolve();
        };
        document.head.append(script);
    });
}

/** A relative image path as shown through the image base. */
const onImageBase = src => imageBase && !/^([a-z][a-z0-9+.-]*:|\/|#)/i.test(src) ? imageBase + src : src;

/** The document as HTML, images on the image base or on their own paths. */
function documentHtml(rebase) {
    const lute = vd.vditor.lute;
    lute.SetLinkBase('');
    const box = document.createElement('div');
    // In the source view the textarea holds the document.
    box.innerHTML = lute.Md2HTML(document.body.classList.contains('source') ? source.value : vd.getValue());
    lute.SetLinkBase(imageBase);
    if (rebase) box.querySelectorAll('img[src]').forEach(img => img.setAttribute('src', onImageBase(img.getAttribute('src'))));
    return box;
}

/** One Mermaid diagram as SVG with its size in pixels and text labels (no foreignObject, so it can be drawn to a canvas). */
async function mermaidSvg(code) {
    await loadScript('mermaid');
    mermaid.initialize({ startOnLoad: false, theme: 'default', htmlLabels: false, flowchart: { htmlLabels: false } });
    const id = 'export-mermaid-' + ++mermaidId;
    try {
        const svg = new DOMParser().parseFromString((await mermaid.render(id, code)).svg, 'image/svg+xml').documentElement;
        const { width, height } = svg.viewBox.baseVal ?? {};
        if (width && height) {
            svg.setAttribute('width', width);
            svg.setAttribute('height', height);
            svg.style.removeProperty('max-width');
        }
        return new XMLSerializer().serializeToString(svg);
    } finally {
        document.getElementById('d' + id)?.remove();
    }
}

function svgToPng(svg) {
    return new Promise((resolve, reject) => {
        const img = new Image();
        img.onload = () => {
            const canvas = document.createElement('canvas');
            canvas.width = Math.ceil(img.naturalWidth * 2);
            canvas.height = Math.ceil(img.naturalHeight * 2);
            const context = canvas.getContext('2d');
            context.fillStyle = '#fff';
            context.fillRect(0, 0, canvas.width, canvas.height);
            context.drawImage(img, 0, 0, canvas.width, canvas.height);
            resolve(canvas.toDataURL('image/png').split(',')[1]);
        };
        img.onerror = () => reject(new Error('diagram image failed'));
        img.src = 'data:image/svg+xml;charset=utf-8,' + encodeURIComponent(svg);
    });
}

async function exportHtml(forPrint) {
    const box = documentHtml(forPrint);
    // Lute writes the table of contents for the editor: entries as spans aimed at the editor's heading ids.
    box.querySelectorAll('.vditor-toc').forEach(toc => ['contenteditable', 'data-block', 'data-type'].forEach(name => toc.removeAttribute(name)));
    box.querySelectorAll('.vditor-toc span[data-target-id]').forEach(span => {
        const link = document.createElement('a');
        link.setAttribute('href', '#' + span.dataset.targetId.replace(/^ir-/, ''));
        link.append(...span.childNodes);
        span.replaceWith(link);
    });
    const maths = box.querySelectorAll('.language-math');
    if (maths.length) {
        await loadScript('katex');
        maths.forEach(el => {
            el.innerHTML = katex.renderToString(el.textContent, { displayMode: el.tagName === 'DIV', output: 'html', throwOnError: false });
        });
    }
    const codes = box.querySelectorAll('pre > code');
    if (codes.length) {
        await loadScript('hljs');
        codes.forEach(code => hljs.highlightElement(code));
    }
    for (const el of box.querySelectorAll('.language-mermaid')) {
        try {
            el.innerHTML = await mermaidSvg(el.textContent);
        } catch {
            // A diagram that fails stays as its code.
        }
    }
    return box.innerHTML;
}

async function wordDiagrams() {
    const images = [];
    const svgs = [];
    for (const el of documentHtml(false).querySelectorAll('.language-mermaid')) {
        const svg = await mermaidSvg(el.textContent).catch(() => null);
        svgs.push(svg);
        images.push(svg && await svgToPng(svg).catch(() => null));
    }
    return { images, svgs };
}

function sourceInsert(text) {
    source.focus();
    if (text) document.execCommand('insertText', false, text);
    else if (source.selectionStart !== source.selectionEnd) document.execCommand('delete');
}

function sourceFind(query) {
    if (!query) return false;
    const re = literal(query);
    re.lastIndex = source.selectionEnd;
    let match = re.exec(source.value);
    if (!match) {
        re.lastIndex = 0;
        match = re.exec(source.value);
    }
    if (!match) return false;
    source.focus();
    // Scroll near the match by its line, then let the selection bring it fully into view.
    const line = source.value.slice(0, match.index).split('\n').length - 1;
    source.scrollTop = line * parseFloat(getComputedStyle(source).lineHeight) - source.clientHeight / 3;
    source.setSelectionRange(match.index, match.index + match[0].length);
    return true;
}

window.editorApi = {
    setMarkdown(markdown) {
        vd.setValue(markdown, true);
        changed(markdown, true);
    },
    getMarkdown: () => vd.getValue(),
    insert,
    insertMarkdown: insert,
    pasteText: insert,
    wrapSelection(before, after, placeholder) {
        if (!editorRange()) vd.focus();
        replaceSelection(before + (editorRange()?.toString() || placeholder) + after);
    },
    getSelection: () => vd.getSelection() || '',
    cutSelection: () => vd.deleteValue(),
    undo: () => vd.vditor.undo.undo(vd.vditor),
    redo: () => vd.vditor.undo.redo(vd.vditor),
    selectAll() {
        ir().focus();
        const range = document.createRange();
        range.selectNodeContents(ir());
        select(range);
    },
    focus: () => vd.focus(),
    insertMathBlock: () => insert('$$\nE=mc^2\n$$\n'),
    insertToc: () => insert('[toc]\n'),
    setTheme(theme) {
        document.documentElement.dataset.theme = theme;
        const dark = theme === 'dark' || theme === 'midnight';
        vd.setTheme(dark ? 'dark' : 'classic', dark ? 'dark' : 'light', dark ? 'github-dark' : 'github', CDN + '/dist/css/content-theme');
        // Vditor draws a diagram once, in the theme of the time: draw the shown ones again from their code.
        ir().querySelectorAll('.vditor-ir__preview > .language-mermaid').forEach(diagram => {
            diagram.textContent = diagram.closest('[data-type="code-block"]').querySelector('.vditor-ir__marker--pre').textContent;
            diagram.removeAttribute('data-processed');
            Vditor.mermaidRender(diagram.parentElement, CDN, vd.vditor.options.theme);
        });
    },
    setLayout(fontPx, pageWidthPx) {
        document.documentElement.style.setProperty('--font-size', fontPx + 'px');
        document.documentElement.style.setProperty('--page-width', pageWidthPx + 'px');
    },
    setImageBase(base) {
        imageBase = base;
        vd.vditor.lute.SetLinkBase(base);
        ir().querySelectorAll('[data-type="img"]').forEach(node => {
            const img = node.querySelector('img');
            const link = node.querySelector('.vditor-ir__marker--link');
            if (img && link) img.src = onImageBase(link.textContent);
        });
    },
    pushHeadings,
    scrollToHeading(idx) {
        headingElements()[idx]?.scrollIntoView({ block: 'start' });
    },
    findNext,
    replaceCurrent(query, replacement) {
        if (editorRange()?.toString().toLowerCase() === query.toLowerCase()) replaceSelection(replacement);
        findNext(query);
    },
    replaceAll(query, replacement) {
        const markdown = vd.getValue();
        const count = (markdown.match(literal(query)) || []).length;
        if (count) {
            const replaced = markdown.replace(literal(query), () => replacement);
            vd.setValue(replaced);
            changed(replaced, false);
        }
        return count;
    },
    setSourceMode(on) {
        document.body.classList.toggle('source', on);
        if (on) source.focus();
        else vd.focus();
    },
    setSourceText(text) {
        source.value = text;
        source.setSelectionRange(0, 0);
        source.scrollTop = 0;
    },
    getSourceText: () => source.value,
    sourceReplaceSelection: sourceInsert,
    sourceWrapSelection(before, after, placeholder) {
        const start = source.selectionStart;
        const selected = source.value.slice(start, source.selectionEnd) || placeholder;
        sourceInsert(before + selected + after);
        source.setSelectionRange(start + before.length, start + before.length + selected.length);
    },
    sourceUndo() {
        source.focus();
        document.execCommand('undo');
    },
    sourceRedo() {
        source.focus();
        document.execCommand('redo');
    },
    sourceGetSelection: () => ({ text: source.value.slice(source.selectionStart, source.selectionEnd) }),
    sourceSelectAll() {
        source.focus();
        source.select();
    },
    sourceReplaceCurrent(query, replacement) {
        const selected = source.value.slice(source.selectionStart, source.selectionEnd);
        if (selected && selected.toLowerCase() === query.toLowerCase()) sourceInsert(replacement);
        sourceFind(query);
    },
    sourceFind,
    setSourceWrap(on) {
        source.style.whiteSpace = on ? 'pre-wrap' : 'pre';
    },
    requestExportHtml(forPrint) {
        exportHtml(forPrint).then(html => post({ type: 'exportHtml', html }),
            error => post({ type: 'exportHtml', error: String(error?.message || error) }));
    },
    renderWordDiagrams(requestId) {
        wordDiagrams().then(result => post({ type: 'wordDiagrams', requestId, ...result }),
            error => post({ type: 'wordDiagrams', requestId, error: String(error?.message || error) }));
    },
};

source.addEventListener('input', () => {
    post({ type: 'sourceDirty' });
    clearTimeout(sourceTimer);
    sourceTimer = setTimeout(() => post({ type: 'sourceChanged', text: source.value }), 300);
});

const CTRL_KEYS = { Slash: 'toggleSource', KeyN: 'newWindow', KeyW: 'closeDocument', KeyP: 'print', KeyT: 'insertTimestamp', KeyH: 'openReplace', KeyF: 'focusSearch' };
const ALT_TABS = ['KeyF', 'KeyH', 'KeyI', 'KeyV', 'KeyS', 'KeyL'];
document.addEventListener('keydown', e => {
    let message = null;
    if (e.ctrlKey && !e.altKey && !e.shiftKey && CTRL_KEYS[e.code]) message = { type: CTRL_KEYS[e.code] };
    else if (e.altKey && !e.ctrlKey && !e.shiftKey && ALT_TABS.includes(e.code)) message = { type: 'activateTab', index: ALT_TABS.indexOf(e.code) };
    if (!message) return;
    e.preventDefault();
    e.stopPropagation();
    post(message);
}, true);

editorBox.addEventListener('paste', e => {
    const types = e.clipboardData.types;
    if (!types.includes('text/plain') || types.includes('text/html') || types.includes('Files')) return;
    // Inside a code or math block's text Vditor pastes it as code.
    if (getSelection().anchorNode?.parentElement?.closest('.vditor-ir__marker--pre')) return;
    e.preventDefault();
    e.stopPropagation();
    post({ type: 'pasteMarkdown', text: e.clipboardData.getData('text/plain') });
}, true);

editorBox.addEventListener('click', e => {
    const href = e.ctrlKey && e.target.closest('[data-type="a"]')?.querySelector(':scope > .vditor-ir__marker--link')?.textContent;
    if (!href) return;
    e.preventDefault();
    e.stopPropagation();
    post({ type: 'openLink', href });
}, true);

document.addEventListener('dragover', e => {
    if (e.dataTransfer.types.includes('Files')) e.preventDefault();
}, true);
document.addEventListener('drop', async e => {
    const file = e.dataTransfer.files[0];
    if (!file) return;
    e.preventDefault();
    e.stopPropagation();
    if (/\.(md|markdown|txt)$/i.test(file.name)) post({ type: 'droppedFile', name: file.name, text: await file.text() });
}, true);

const vd = new Vditor(editorBox, {
    mode: 'ir',
    cdn: CDN,
    height: '100%',
    toolbar: [],
    cache: { enable: false },
    link: { isOpen: false },
    preview: {
        markdown: { toc: true },
        theme: { current: 'light', path: CDN + '/dist/css/content-theme' },
    },
    input: markdown => changed(markdown, false),
    after() {
        post({ type: 'ready' });
        if (location.hash === '#selftest') post({ type: 'selftest' });
    },
});
