namespace GalsaNex;

public class Weather
{
}
