// Stand-in for the enterprise service, which is not in this project: prints how it was started and logs it to
// $LANSAVEX_ENTERPRISE_DATA/service.log.
import fs from 'node:fs';
const e = process.env, data = e.LANSAVEX_ENTERPRISE_DATA;
fs.mkdirSync(data, { recursive: true });
const line = `args=${process.argv.slice(2).join(' ')} LANSAVEX_CENTER_SUPERVISED=${e.LANSAVEX_CENTER_SUPERVISED} LANSAVEX_ENTERPRISE_DATA=${data} LANSAVEX_APP_ROOT=${e.LANSAVEX_APP_ROOT}`;
console.log(line);
fs.appendFileSync(`${data}/service.log`, line + '\n');
