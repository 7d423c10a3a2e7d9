namespace CursedWordsOrigins
{
}
