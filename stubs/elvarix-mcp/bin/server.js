#!/usr/bin/env node
// Stand-in for the @elvarix/mcp server: serves GET /health from its own state on --port,
// and a plain page elsewhere. No CAD is connected; the tools are the ones listed below.
'use strict';
const http = require('http');
const fs = require('fs');

function option(name, fallback) {
  const i = process.argv.indexOf(name);
  return i > 0 && i + 1 < process.argv.length ? process.argv[i + 1] : fallback;
}

const port = Number(option('--port', '8110'));
const configFile = option('--config', '');
const version = require('../package.json').version;
const tools = ['draw_line', 'draw_circle', 'list_layers', 'run_lisp'];
const started = Date.now();

if (configFile && !fs.existsSync(configFile)) {
  console.error('config file not found: ' + configFile);
  process.exit(2);
}

http.createServer((req, res) => {
  if (req.url === '/health') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify({
      status: 'ok',
      version,
      cad: { connected: false, status: 'disconnected', commandQueueSize: 0 },
      system: { uptime: (Date.now() - started) / 1000 },
      mcp: { tools: tools.length }
    }));
    return;
  }
  res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
  res.end('<html><body><h1>@elvarix/mcp ' + version + '</h1><p>' + req.url + '</p></body></html>');
}).listen(port, '127.0.0.1', () => {
  console.log('@elvarix/mcp ' + version + ' listening on 127.0.0.1:' + port + (configFile ? ' config=' + configFile : ''));
});
