// Stand-in for the Mimeria app: a local web server on http://127.0.0.1:3020 that serves a small page.
const http = require('http');

http.createServer((req, res) => {
  res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
  res.end('<!doctype html><title>Mimeria</title><h1>Mimeria</h1>\n');
}).listen(3020, '127.0.0.1');
