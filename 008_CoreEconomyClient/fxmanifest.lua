fx_version 'cerulean'
game 'gta5'

client_script 'Core.Economy.Client.net.dll'

ui_page 'html/index.html'

files {
    'html/index.html',
    'Solvario.Fivem.Common.dll',
    'Solvario.Fivem.Common.Client.dll',
    'Newtonsoft.Json.dll'
}
