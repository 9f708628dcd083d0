fx_version 'cerulean'
game 'gta5'

client_script 'Solvario.Fivem.ShowId.Client.net.dll'

files {
    'Solvario.Fivem.Common.dll',
    'Solvario.Fivem.Common.Client.dll',
    'Newtonsoft.Json.dll'
}
