fx_version 'cerulean'
game 'gta5'

client_script 'Core.Economy.Client.net.dll'

files {
    'Solvario.Fivem.Common.dll',
    'Solvario.Fivem.Common.Client.dll',
    'Newtonsoft.Json.dll'
}
