// Stand-in for Mimeria's environment check: the stand-in app needs Node.js 18 or later.
const major = Number(process.versions.node.split('.')[0]);
if (major < 18) {
  console.error(`Mimeria needs Node.js 18 or later; this is ${process.version}.`);
  process.exit(1);
}
