namespace CalveDex
{    
}
