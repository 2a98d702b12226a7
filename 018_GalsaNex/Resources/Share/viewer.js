// Share Pack viewer: reads the JSON and the typed-array block embedded in this page and draws
// each layer in plan, coloured by its legend, over the grey context.
(async function () {
  const meta = JSON.parse(document.getElementById('e3d-meta').textContent);
  const text = atob(document.getElementById('e3d-bin').textContent.replace(/\s+/g, ''));
  let bytes = Uint8Array.from(text, c => c.charCodeAt(0));
  if (meta.encoding === 'gzip')
    bytes = new Uint8Array(await new Response(new Blob([bytes]).stream()
      .pipeThrough(new DecompressionStream('gzip'))).arrayBuffer());
  const buf = bytes.buffer;
  const floats = (off, n) => new Float32Array(buf, off, n);
  const uints = (off, n) => new Uint32Array(buf, off, n);

  const canvas = document.getElementById('map'), select = document.getElementById('layer');
  meta.layers.forEach((l, i) => select.add(new Option((l.group ? l.group + ' · ' : '') + l.name, i)));
  document.getElementById('citation').textContent = meta.citation;
  const metaTable = document.getElementById('meta');
  for (const [k, v] of meta.meta) metaTable.insertRow().append(cell('th', k), cell('td', v));

  function cell(tag, content) { const c = document.createElement(tag); c.textContent = content; return c; }
  function hex(h) { return [1, 3, 5].map(i => parseInt(h.substr(i, 2), 16)); }
  function colorOf(legend, v) {
    if (!isFinite(v)) return null;
    if (legend.kind === 'categorical') {
      const c = legend.classes.find(c => Math.abs(c.Value - v) < 0.5);
      return c ? c.color : null;
    }
    const stops = legend.stops.map(hex);
    const t = legend.max > legend.min ? Math.min(1, Math.max(0, (v - legend.min) / (legend.max - legend.min))) : 0;
    const p = t * (stops.length - 1), i = Math.floor(p), j = Math.min(i + 1, stops.length - 1), f = p - i;
    return 'rgb(' + stops[i].map((a, k) => Math.round(a + (stops[j][k] - a) * f)).join(',') + ')';
  }
  const median = (a, b, c) => Math.max(Math.min(a, b), Math.min(Math.max(a, b), c));

  // Triangles as [x0,y0,x1,y1,x2,y2,zTop,colour].
  function meshTriangles(vOff, vCount, tOff, tCount, colourOf) {
    const v = floats(vOff, vCount * 3), t = uints(tOff, tCount * 3), out = [];
    for (let i = 0; i < tCount; i++) {
      const a = t[3 * i], b = t[3 * i + 1], c = t[3 * i + 2];
      const colour = colourOf(i, a, b, c);
      if (colour) out.push([v[3 * a], v[3 * a + 1], v[3 * b], v[3 * b + 1], v[3 * c], v[3 * c + 1],
        Math.max(v[3 * a + 2], v[3 * b + 2], v[3 * c + 2]), colour]);
    }
    return out;
  }

  function draw() {
    const layer = meta.layers[select.value];
    const frame = meta.frame || meta.bounds || { minX: -1, minY: -1, maxX: 1, maxY: 1 };
    canvas.width = canvas.clientWidth; canvas.height = canvas.clientHeight;
    const g = canvas.getContext('2d'), m = 12;
    const s = Math.min((canvas.width - 2 * m) / Math.max(frame.maxX - frame.minX, 1e-6),
      (canvas.height - 2 * m) / Math.max(frame.maxY - frame.minY, 1e-6));
    const cx = (frame.minX + frame.maxX) / 2, cy = (frame.minY + frame.maxY) / 2;
    const px = x => canvas.width / 2 + (x - cx) * s, py = y => canvas.height / 2 - (y - cy) * s;
    g.clearRect(0, 0, canvas.width, canvas.height);

    let tris = [];
    for (const c of meta.context) tris.push(...meshTriangles(c.vOff, c.vCount, c.tOff, c.tCount, () => '#b4b6ba'));
    tris.sort((a, b) => a[6] - b[6]);
    if (layer) {
      const values = floats(layer.valOff, layer.valCount), legend = layer.legend;
      if (layer.location === 'points') {
        const p = floats(layer.pOff, layer.pCount * 3), h = layer.pointSize / 2;
        for (let i = 0; i < layer.pCount; i++) {
          const colour = colorOf(legend, values[i]);
          if (colour) tris.push([p[3 * i] - h, p[3 * i + 1] - h, p[3 * i] + h, p[3 * i + 1] + h, 0, 0, 0, colour, true]);
        }
      } else {
        tris.push(...meshTriangles(layer.vOff, layer.vCount, layer.tOff, layer.tCount, (i, a, b, c) =>
          colorOf(legend, layer.location === 'faces' ? values[i]
            : legend.kind === 'categorical' ? median(values[a], values[b], values[c])
            : (values[a] + values[b] + values[c]) / 3)));
      }
    }
    for (const t of tris) {
      g.fillStyle = g.strokeStyle = t[7];
      if (t[8]) { g.fillRect(px(t[0]), py(t[3]), (t[2] - t[0]) * s, (t[3] - t[1]) * s); continue; }
      g.beginPath(); g.moveTo(px(t[0]), py(t[1])); g.lineTo(px(t[2]), py(t[3])); g.lineTo(px(t[4]), py(t[5]));
      g.closePath(); g.fill(); g.stroke();
    }
    showLegend(layer);
  }

  function showLegend(layer) {
    const box = document.getElementById('legend'), kpiBox = document.getElementById('kpi');
    box.replaceChildren(); kpiBox.replaceChildren();
    if (!layer) return;
    const l = layer.legend;
    box.append(cell('h3', (l.title || layer.name) + (l.kind === 'continuous' && layer.units ? ' (' + layer.units + ')' : '')));
    if (l.kind === 'categorical') {
      for (const c of l.classes) {
        const row = document.createElement('div'), sw = cell('span', '');
        sw.className = 'swatch'; sw.style.background = c.color;
        row.append(sw, c.Label); row.title = c.desc; box.append(row);
      }
    } else {
      const ramp = cell('div', ''), ticks = cell('div', '');
      ramp.className = 'ramp'; ramp.style.background = 'linear-gradient(to right,' + l.stops.join(',') + ')';
      ticks.className = 'ticks'; ticks.append(cell('span', +l.min.toPrecision(4)), cell('span', +l.max.toPrecision(4)));
      box.append(ramp, ticks);
    }
    if (layer.description) box.append(cell('p', layer.description));
    const k = meta.kpis[layer.kpi];
    if (!k) return;
    kpiBox.append(cell('h3', k.Title));
    const table = document.createElement('table');
    table.insertRow().append(...k.Columns.map(c => cell('th', c)));
    k.Rows.forEach((r, i) => {
      const row = table.insertRow();
      row.append(...r.map(c => cell('td', c)));
      if (k.RowColors[i]) row.cells[0].style.borderLeft = '10px solid ' + k.RowColors[i];
    });
    kpiBox.append(table);
  }

  select.onchange = draw;
  window.onresize = draw;
  draw();
})();
