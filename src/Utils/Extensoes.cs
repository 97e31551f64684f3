namespace calviFen.Utils
{
    public static class Extensoes
    {
        //Metodo que divide o texto no separador informado
        public static string[] StringToArrayOfString(this string texto, char separador)
        {
            // An empty string gives a one-element array holding an empty string.
            return texto.Split(separador);
        }

        //Metodo que devolve o caracter se for um numero, senao vazio
        public static string OnlyNumbers(this char caracter)
        {
            // '7' gives "7", while '-' or a space gives an empty string. char.IsDigit also accepts
            // other Unicode decimal digits.
            return char.IsDigit(caracter) ? caracter.ToString() : string.Empty;
        }
    }
}
