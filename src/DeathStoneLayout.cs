using System;
using System.Collections.Generic;

namespace EvdaRen;

internal sealed class DeathStoneRow { internal long Id; internal string Name; internal int Deaths; }

internal static class DeathStoneLayout
{
    internal const int PageSize = 30;

    internal static List<DeathStoneRow> Preview()
    {
        string[] names = { "Caen", "Eirik", "Freya", "Bjorn", "Astrid", "Ragnar", "Sigrid", "Ulf", "Thyra", "Leif", "Hakon", "Ingrid", "Torsten", "Ylva", "Gunnar", "Solveig", "Ivar", "Runa", "Harald", "Liv", "Sten", "Helga", "Arne", "Kari", "Vidar", "Sven", "Dag", "Alva", "Torvi", "Einar" };
        Random random = new Random(7241); var rows = new List<DeathStoneRow>();
        for (int i = 0; i < names.Length; i++) rows.Add(new DeathStoneRow { Id = -i - 1, Name = names[i], Deaths = random.Next(1, 100) });
        rows.Sort((a, b) => b.Deaths.CompareTo(a.Deaths)); return rows;
    }

    internal static string Row(DeathStoneRow row, int rank, bool hideName)
    {
        // Strip markup characters and line breaks from player-controlled
        // names and cap their length.
        string name = row.Name.Replace("<", "").Replace(">", "").Replace("\n", " ").Replace("\r", " ");
        if (name.Length > 16) name = name.Substring(0, 15) + "…";
        // Hidden rows keep transparent text of the real length, so the blue
        // overlay lines up with where the name would be.
        return rank + ". " + (hideName ? "<alpha=#00>" + name + "<alpha=#FF>" : name) + " <pos=82%>" + row.Deaths;
    }
}
