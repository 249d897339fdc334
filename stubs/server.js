// Stand-in for the Node.js engine (src\server.js), which is not part of this repo. Run with node:
//   node stubs/server.js [--migrate DIR]
// Listens on 127.0.0.1 at the port the shell uses (config.json "port" in the data root, else 3457)
// and answers the routes the shell calls. With --migrate DIR it copies DIR's files into the data
// root's data folder one by one, and /api/health reports the progress while it does.
const fs = require('fs');
const http = require('http');
const os = require('os');
const path = require('path');

const root = process.env.GALVIVAN_DATA_DIR ||
  path.join(process.env.XDG_DATA_HOME || path.join(os.homedir(), '.local', 'share'), 'GalviVanData');
let port = 3457;
try {
  const p = parseInt(JSON.parse(fs.readFileSync(path.join(root, 'config.json'), 'utf8')).port, 10);
  if (p > 0) port = p;
} catch (e) { }

const arg = process.argv.indexOf('--migrate');
const pending = [];
let copied = 0, total = 0;
if (arg > 0) {
  const from = process.argv[arg + 1];
  const walk = (dir) => fs.readdirSync(dir, { withFileTypes: true }).forEach((d) => {
    const full = path.join(dir, d.name);
    if (d.isDirectory()) walk(full); else pending.push(path.relative(from, full));
  });
  walk(from);
  total = pending.length;
  const next = () => {
    if (pending.length === 0) return;
    const rel = pending.shift();
    const dst = path.join(root, 'data', rel);
    fs.mkdirSync(path.dirname(dst), { recursive: true });
    fs.copyFileSync(path.join(from, rel), dst);
    copied++;
    setTimeout(next, 300);
  };
  setTimeout(next, 300);
}

const send = (res, code, type, body) => {
  res.writeHead(code, { 'Content-Type': type });
  res.end(body);
};
http.createServer((req, res) => {
  const url = req.url.split('?')[0];
  if (req.method === 'GET' && url === '/api/health') {
    const health = { ok: true, pid: process.pid };
    if (copied < total) Object.assign(health, { migrating: true, files: copied, total: total });
    send(res, 200, 'application/json', JSON.stringify(health));
  } else if (req.method === 'POST' && url === '/api/pro/revalidate') {
    send(res, 200, 'application/json', JSON.stringify({ ok: true, pro: false, reason: 'not granted' }));
  } else if (req.method === 'GET' && url === '/') {
    send(res, 200, 'text/html; charset=utf-8',
      '<!doctype html><html><head><title>GalviVan</title></head><body><h1>GalviVan</h1>' +
      '<p>Engine stand-in on port ' + port + ', data root ' + root + '</p></body></html>');
  } else {
    send(res, 404, 'application/json', JSON.stringify({ error: 'not found' }));
  }
}).listen(port, '127.0.0.1', () => console.log('engine stand-in listening on 127.0.0.1:' + port));
