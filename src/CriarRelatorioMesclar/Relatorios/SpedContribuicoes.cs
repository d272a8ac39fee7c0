namespace LorleNia.Relatorios;

public partial class rSpedContribuicoes
{
}
