// Stand-in for the engine's seeder (scripts\seed-data.mjs), which is not part of this repo.
// Run by Paths.EnsureSeeded as: node seed-data.mjs --from CODE --to ROOT
// Copies CODE's samples folder, where there is one, into ROOT without overwriting, then writes
// ROOT/.seeded so that the shell stops seeding.
import fs from 'node:fs';
import path from 'node:path';

const arg = (name) => process.argv[process.argv.indexOf(name) + 1];
const from = arg('--from'), to = arg('--to');
const samples = path.join(from, 'samples');
fs.mkdirSync(to, { recursive: true });
if (fs.existsSync(samples)) {
  fs.cpSync(samples, path.join(to, 'samples'), { recursive: true, force: false });
}
fs.writeFileSync(path.join(to, '.seeded'), new Date().toISOString() + '\n');
