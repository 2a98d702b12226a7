namespace LBM;
