namespace GalsaNex.Remote;
