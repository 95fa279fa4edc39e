/*
 * Validated list of products with label counts, used as the input for label printing. Each
 * LabelBatchLine checks its own count (1 to Maximo). LabelBatch then checks that the batch has at
 * least one line, no null lines, and a combined count of at most Maximo. Both objects are
 * read-only after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenveRen.Core.Models;

namespace RenveRen.Printing
{
    /// <summary>
    /// Un producto y cuántas etiquetas imprimir de él (1 a 1000).
    /// </summary>
    public sealed class LabelBatchLine
    {
        public LabelBatchLine(Producto producto, int cantidad)
        {
            if (producto == null) throw new ArgumentException("Falta el producto de la etiqueta.");
            // The bounds are inclusive: 1 and 1000 pass, while 0 or 1001 throw an error that names
            // the product.
            if (cantidad < 1 || cantidad > LabelBatch.Maximo) throw new ArgumentException($"«{producto.Nombre}»: la cantidad de etiquetas debe estar entre 1 y {LabelBatch.Maximo}.");
            Producto = producto;
            Cantidad = cantidad;
        }

        public Producto Producto { get; }
        public int Cantidad { get; }
    }

    /// <summary>
    /// Lote de etiquetas de uno o varios productos, con 1000 etiquetas como máximo.
    /// </summary>
    public sealed class LabelBatch
    {
        public const int Maximo = 1000;

        public LabelBatch(IEnumerable<LabelBatchLine> lineas)
        {
            // A null argument becomes an empty list, so it fails the count check below. ToList
            // copies the lines, so later changes to the source do not alter the batch.
            Lineas = (lineas ?? Enumerable.Empty<LabelBatchLine>()).ToList().AsReadOnly();
            if (Lineas.Count == 0) throw new ArgumentException("Incluye al menos un producto en el lote.");
            if (Lineas.Any(l => l == null)) throw new ArgumentException("El lote contiene una línea vacía.");
            // The sum is taken in long so that many lines cannot wrap past int. For example, lines
            // of 600 and 500 sum to 1100, which is over 1000 and throws.
            long total = Lineas.Sum(l => (long)l.Cantidad);
            if (total > Maximo) throw new ArgumentException($"El lote supera {Maximo} etiquetas. Reduce cantidades o divide la impresión en varios lotes.");
            // The total is at most 1000 at this point, so the cast to int keeps the value.
            Total = (int)total;
        }

        public IReadOnlyList<LabelBatchLine> Lineas { get; }
        public int Total { get; }
    }
}
