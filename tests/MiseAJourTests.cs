using System.IO;
using Xunit;

public class LireTests
{
    [Fact]
    public void RefuseUneVersionMalFormee()
    {
        Assert.Throws<InvalidDataException>(() => MiseAJour.Lire("{\"version\":\"1.2\",\"taille\":1,\"fichiers\":[],\"signature\":\"\"}"));
    }
}
