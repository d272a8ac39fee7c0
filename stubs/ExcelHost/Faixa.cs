// Part of the example host (stubs/ExcelHost): reads an ExcelRibbon's customUI XML and calls its callbacks
// by name, with the signatures Excel uses (onAction(IRibbonControl), onChange(IRibbonControl, string),
// getImage/getScreentip/getSupertip/getText(IRibbonControl), onLoad(IRibbonUI)).
using System.Xml.Linq;
using ExcelDna.Integration.CustomUI;

namespace ExcelHost
{
    public sealed class Faixa : IRibbonUI
    {
        private readonly ExcelRibbon _ribbon;
        private readonly XDocument _xml;
        public List<string> Invalidados { get; } = new();

        public Faixa(ExcelRibbon ribbon)
        {
            _ribbon = ribbon;
            _xml = XDocument.Parse(ribbon.GetCustomUI("Microsoft.Excel.Workbook"));
            string? onLoad = (string?)_xml.Root!.Attribute("onLoad");
            if (onLoad != null) Chamar(onLoad, this);
        }

        public IEnumerable<XElement> Controles => _xml.Descendants().Where(e => e.Attribute("id") != null);
        public bool Tem(string id) => Controles.Any(e => (string?)e.Attribute("id") == id);
        private XElement Elemento(string id) => Controles.First(e => (string?)e.Attribute("id") == id);

        public object? Chamar(string metodo, params object[] args)
        {
            var m = _ribbon.GetType().GetMethod(metodo, args.Select(a => a is IRibbonControl ? typeof(IRibbonControl) : a.GetType()).ToArray())
                    ?? throw new MissingMethodException(_ribbon.GetType().Name, metodo);
            return m.Invoke(_ribbon, args);
        }

        public void Clicar(string id)
        {
            var e = Elemento(id);
            Chamar((string?)e.Attribute("onAction") ?? throw new InvalidOperationException($"{id} não tem onAction"), new Controle(id));
        }

        public void Alterar(string id, string texto)
        {
            var e = Elemento(id);
            Chamar((string?)e.Attribute("onChange") ?? throw new InvalidOperationException($"{id} não tem onChange"), new Controle(id), texto);
        }

        public void Listar(TextWriter saida)
        {
            void Escrever(XElement e, int nivel)
            {
                string? id = (string?)e.Attribute("id");
                if (id != null)
                {
                    var c = new Controle(id);
                    string Texto(string atributo) => (string?)e.Attribute(atributo) is string m ? Convert.ToString(Chamar(m, c)) ?? "" : "";
                    string rotulo = (string?)e.Attribute("label") ?? (string?)e.Attribute("title") ?? "";
                    string imagem = (string?)e.Attribute("getImage") is string gi
                        ? (Chamar(gi, c) is System.Drawing.Image img ? $" [ícone {img.Width}x{img.Height}]" : " [ícone ausente]") : "";
                    string texto = (string?)e.Attribute("getText") != null ? $" texto=\"{Texto("getText")}\"" : "";
                    string dica = Texto("getScreentip");
                    saida.WriteLine($"{new string(' ', nivel * 2)}{e.Name.LocalName} {id} \"{rotulo}\"{imagem}{texto}" +
                                    (dica.Length > 0 ? $" — {dica}: {Texto("getSupertip")}" : ""));
                }
                foreach (var filho in e.Elements()) Escrever(filho, id != null ? nivel + 1 : nivel);
            }
            Escrever(_xml.Root!, 0);
        }

        /// <summary>
        /// Invalidate and InvalidateControl only record the request in this stub, whereas Excel
        /// calls the affected controls' get callbacks again.
        /// </summary>
        public void Invalidate() => Invalidados.Add("*");
        public void InvalidateControl(string ControlID) => Invalidados.Add(ControlID);

        private sealed class Controle : IRibbonControl
        {
            public Controle(string id) => Id = id;
            public string Id { get; }
            /// <summary>
            /// Tag is always empty in this stub, whereas in Excel it returns the control's tag
            /// attribute from the customUI XML.
            /// </summary>
            public string Tag => "";
        }
    }
}
