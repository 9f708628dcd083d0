fx_version 'cerulean'
game 'gta5'

server_script 'Core.Economy.Server.net.dll'

files {
    'Solvario.Fivem.Common.dll',
    'Solvario.Fivem.Common.Server.dll',
    'Newtonsoft.Json.dll'
}
