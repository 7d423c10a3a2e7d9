// Does the host's part: the loader stand-in loads the API plug-in, then the mod; the main menu then
// opens and plays its dialogue, each line of standard input being one click, until input ends.
using BepInEx.Bootstrap;
using UnityEngine;

Chainloader.LoadPlugins(typeof(CWAPI.CursedAPIPlugin).Assembly, typeof(CursedWordsOrigins.Plugin).Assembly);

MainMenuController mainMenu = MainMenuController.Create();
mainMenu.Open();
int linesShown = 0;
while (CoroutineRunner.Count > 0)
{
    if (mainMenu.Dialogue.Shown.Count > linesShown)
    {
        linesShown = mainMenu.Dialogue.Shown.Count;
        if (System.Console.ReadLine() == null)
            break;
        mainMenu.Dialogue.ClickNextCallback();
    }
    CoroutineRunner.Step();
}
