// Stand-in for Excel (part of stubs/ExcelDna.Integration): formatting and window members
// (Font, Interior, Borders, Tab, ActiveWindow, ScreenUpdating...) kept as plain values; they change no data.
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace ExcelDna.Integration.Excel
{
    public class Propriedades : DynamicObject
    {
        private readonly Dictionary<string, object?> _valores = new(StringComparer.OrdinalIgnoreCase);

        // Methods of formatting objects that only change the look.
        private static readonly HashSet<string> SemEfeito = new(StringComparer.OrdinalIgnoreCase)
        {
            "AutoFit", "Merge", "UnMerge", "BorderAround", "ClearFormats", "Group", "Ungroup", "Calculate",
            "Protect", "Unprotect", "PrintOut", "Refresh", "Quit", "Wait", "DoEvents"
        };

        public Propriedades(IDictionary<string, object?>? padroes = null)
        {
            if (padroes != null) foreach (var p in padroes) _valores[p.Key] = p.Value;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object? result)
        {
            result = Obter(binder.Name);
            return true;
        }

        public object? Obter(string nome)
        {
            if (!_valores.TryGetValue(nome, out var v))
            {
                // A member never set is a sub-object (Font, Interior, Borders...) whose members are plain values too.
                v = new Propriedades();
                _valores[nome] = v;
            }
            return v;
        }

        public override bool TrySetMember(SetMemberBinder binder, object? value)
        {
            _valores[binder.Name] = value;
            return true;
        }

        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object? result)
        {
            result = Obter("Item" + string.Join(",", indexes));
            return true;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object?[] args, out object? result)
        {
            if (binder.Name.Equals("Item", StringComparison.OrdinalIgnoreCase))
            {
                result = Obter("Item" + string.Join(",", args));
                return true;
            }
            result = null;
            return SemEfeito.Contains(binder.Name);
        }
    }
}
