using ValsaRo.Abstractions;

namespace ValsaRo.Core.Ordering;

/// <summary>
/// Ordena las tablas para crearlas y cargarlas respetando las claves foráneas: las
/// referenciadas se emiten antes que quienes las referencian (orden topológico sobre el
/// grafo de FKs).
///
/// El orden es determinista a propósito — day0/day1 se versionan y deben producir siempre el
/// mismo resultado a partir del mismo esquema:
/// <list type="bullet">
///   <item><description>Los empates se resuelven por el orden de entrada (la prioridad en la
///   cola es el propio índice).</description></item>
///   <item><description>La detección de ciclos (algoritmo iterativo de Tarjan) también es
///   estable: recorre los nodos y las aristas de cada nodo siempre en el mismo orden.</description></item>
/// </list>
/// </summary>
public static class DependencySorter
{
    public static DependencyOrder Sort(IReadOnlyList<TableModel> tables)
    {
        ArgumentNullException.ThrowIfNull(tables);

        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < tables.Count; i++)
            index.TryAdd(tables[i].QualifiedName, i);

        // Edges point from the referenced table to the referencing one, so emitting a table frees
        // the tables that depend on it.
        var dependents = new List<int>[tables.Count];   // referenciada → quienes la referencian
        var indegree = new int[tables.Count];           // nº de dependencias sin emitir
        for (var i = 0; i < tables.Count; i++) dependents[i] = [];

        for (var i = 0; i < tables.Count; i++)
        {
            // This set is per table, so several FKs to the same table add one edge and one unit of
            // indegree.
            var seen = new HashSet<int>();
            foreach (var fk in tables[i].ForeignKeys)
            {
                // Se ignoran las referencias a tablas no seleccionadas, la autorreferencia
                // y las FKs repetidas hacia la misma tabla.
                if (!index.TryGetValue(fk.RefSchema + "." + fk.RefTable, out var dep) || dep == i || !seen.Add(dep)) continue;
                dependents[dep].Add(i);
                indegree[i]++;
            }
        }

        // Orden de Kahn con desempate por índice: la cola de prioridad emite primero el
        // índice menor.
        var queue = new PriorityQueue<int, int>();
        for (var i = 0; i < tables.Count; i++)
            if (indegree[i] == 0) queue.Enqueue(i, i);

        var ordered = new List<TableModel>(tables.Count);
        var placed = new bool[tables.Count];

        while (queue.TryDequeue(out var id, out _))
        {
            ordered.Add(tables[id]);
            placed[id] = true;
            foreach (var d in dependents[id])
                if (--indegree[d] == 0) queue.Enqueue(d, d);
        }

        // El resto compone los ciclos o depende de ellos. Los componentes fuertemente
        // conexos se detectan con el algoritmo iterativo de Tarjan, que no está limitado por
        // la pila de llamadas con esquemas muy grandes o cadenas de FKs muy profundas.
        var cycles = new List<IReadOnlyList<string>>();
        // The leftover tables lie on a cycle or depend on one. They are appended in input order,
        // so their FK order is not guaranteed.
        if (ordered.Count < tables.Count)
        {
            var remaining = Enumerable.Range(0, tables.Count).Where(i => !placed[i]).ToList();
            foreach (var comp in StronglyConnected(remaining, dependents))
            {
                // Self-references were dropped when the graph was built, so a single-node
                // component is a table that only depends on a cycle, not a cycle itself.
                if (comp.Count > 1)
                    cycles.Add(comp.OrderBy(i => i).Select(i => tables[i].QualifiedName).ToList());
            }
            ordered.AddRange(remaining.Select(i => tables[i]));
        }

        return new DependencyOrder(ordered, cycles);
    }

    /// <summary>
    /// Componentes fuertemente conexos con el algoritmo iterativo de Tarjan, restringido a
    /// <paramref name="nodes"/>. Recorre `edges[u]` y `nodes` en orden, así que el resultado
    /// es estable, sin la limitación por la profundidad de la pila de llamadas.
    /// </summary>
    private static List<List<int>> StronglyConnected(List<int> nodes, List<int>[] edges)
    {
        var inSubset = nodes.ToHashSet();
        var indexOf = new Dictionary<int, int>();   // visitado ⇔ contiene la clave (el valor nunca es negativo)
        var lowLink = new Dictionary<int, int>();
        var onStack = new HashSet<int>();
        var stack = new Stack<int>();
        var comps = new List<List<int>>();
        var next = 0;

        foreach (var start in nodes)
        {
            if (indexOf.ContainsKey(start))
                continue;

            // Pila de marcos: (nodo, índice de la próxima arista a mirar en edges[nodo]).
            var callStack = new Stack<(int Node, int NextEdge)>();

            // Visita del nodo inicial antes de recorrer sus aristas.
            indexOf[start] = lowLink[start] = next++;
            stack.Push(start);
            onStack.Add(start);
            callStack.Push((start, 0));

            while (callStack.Count > 0)
            {
                // The frame is popped and then pushed back with i + 1 before the edge is followed.
                // That way, returning to u resumes at its next edge.
                var (u, i) = callStack.Pop();
                var vs = edges[u];

                if (i < vs.Count)
                {
                    // Guarda el progreso del nodo actual y mira la siguiente arista.
                    callStack.Push((u, i + 1));
                    var v = vs[i];
                    // Edges to tables already emitted by Kahn's pass are outside the subset and
                    // are ignored.
                    if (!inSubset.Contains(v))
                        continue;
                    if (!indexOf.ContainsKey(v))
                    {
                        indexOf[v] = lowLink[v] = next++;
                        stack.Push(v);
                        onStack.Add(v);
                        callStack.Push((v, 0));            // = "recursión" sobre el hijo
                    }
                    else if (onStack.Contains(v))
                    {
                        // arista de vuelta dentro de la pila
                        lowLink[u] = Math.Min(lowLink[u], indexOf[v]);
                    }
                    continue;
                }

                // Todas las aristas de `u` vistas: si `u` es raíz de un componente, lo
                // desapila; y propaga su `lowlink` al padre (el siguiente marco de la pila).
                if (lowLink[u] == indexOf[u])
                {
                    var comp = new List<int>();
                    int w;
                    // This pops down to and including u. Everything above u on the stack belongs
                    // to its component.
                    do { w = stack.Pop(); onStack.Remove(w); comp.Add(w); } while (w != u);
                    comps.Add(comp);
                }

                if (callStack.Count > 0)
                {
                    // The frame for u is already popped, so the top frame is the node that pushed
                    // u. Taking the minimum here stands in for the return of a recursive call.
                    var parent = callStack.Peek().Node;
                    lowLink[parent] = Math.Min(lowLink[parent], lowLink[u]);
                }
            }
        }
        return comps;
    }
}
