/*
 * Switches StreamLanguage between English, Portuguese and Spanish and checks what T returns for
 * fixed texts, texts containing numbers, and text missing from the catalog. The shared language is
 * set back to Spanish at the end.
 */
using EllaVio;
using Xunit;

namespace EllaVio.Tests;

// Los catálogos English.json y Portuguese.json van incrustados en la app (EllaVio.English.json / EllaVio.Portuguese.json).
public class StreamLanguageTests
{
    [Fact]
    public void ShippedCatalogsTranslateExactAndPatternTexts()
    {
        // Set and Code are static, so the language is shared state; the finally block puts back
        // "es" even when an assertion fails.
        try
        {
            StreamLanguage.Set("en");
            Assert.Equal("en", StreamLanguage.Code);
            Assert.Equal("Tournaments", StreamLanguage.T("Torneos"));
            Assert.Equal("Save changes", StreamLanguage.T("Guardar cambios"));
            // Numbers in the source text carry over, so "3" stays "3" in the translation.
            Assert.Equal("3 tournaments were added to the session.", StreamLanguage.T("Se agregaron 3 torneos a la sesión."));
            Assert.Equal("2 playing · 1 upcoming · 4 cashed · 0 out", StreamLanguage.T("2 jugando · 1 por abrir · 4 cobrados · 0 afuera"));
            // Text with no catalog entry comes back unchanged.
            Assert.Equal("Texto que no está en el catálogo", StreamLanguage.T("Texto que no está en el catálogo"));

            StreamLanguage.Set("pt");
            Assert.Equal("pt", StreamLanguage.Code);
            Assert.Equal("Capturas e vídeos", StreamLanguage.T("Capturas y videos"));
            Assert.Equal("Adicionar 12 torneios", StreamLanguage.T("Agregar 12 torneos"));
            Assert.Equal("40 arquivos · Página 2 de 5 · 3 selecionadas", StreamLanguage.T("40 archivos · Página 2 de 5 · 3 seleccionadas"));

            // In Spanish, the text passed to T comes back as it is.
            StreamLanguage.Set("es");
            Assert.Equal("es", StreamLanguage.Code);
            Assert.Equal("Torneos", StreamLanguage.T("Torneos"));
            Assert.Equal("Se agregaron 3 torneos a la sesión.", StreamLanguage.T("Se agregaron 3 torneos a la sesión."));
        }
        finally
        {
            StreamLanguage.Set("es");
        }
    }
}
