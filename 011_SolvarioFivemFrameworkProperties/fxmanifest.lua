fx_version 'cerulean'
game 'gta5'

client_script 'Solvario.Fivem.Framework.Properties.Client.net.dll'

files {
    'Solvario.Fivem.Common.dll',
    'Solvario.Fivem.Common.Client.dll',
    'MenuAPI.dll',
    'Newtonsoft.Json.dll'
}
